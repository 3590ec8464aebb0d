// Stand-in for the vending machine's serial control board (the UCB), for tests and tries on
// machines that have no board. It opens a pseudo-terminal, links its far end at the path given on
// the command line and answers the requests that DeviceService's command classes send, from its state:
// selections with prices, a cash credit, vends, settings, events, a DEX audit and a settings dump.
// Usage: UcbBoard PORT_LINK [CREDIT_CENTS]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace UcbBoard
{
    public static class Program
    {
        const char STX = '\x02', ETX = '\x03';

        [DllImport("libc", SetLastError = true)]
        static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libc", SetLastError = true)]
        static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc", SetLastError = true)]
        static extern nint write(int fd, byte[] buffer, nint count);

        // Settings by name; "sel.<selection>" holds that selection's price in cents.
        static readonly SortedDictionary<string, string> settings = new(StringComparer.Ordinal)
        {
            ["sel.101"] = "100", ["sel.102"] = "125", ["sel.103"] = "150",
            ["sel.104"] = "175", ["sel.105"] = "200",
            ["discount"] = "0", ["disabled"] = "", ["slaves"] = "100", ["temp"] = "5", ["door"] = "0",
        };
        static readonly Dictionary<string, int> sales = new();
        static readonly List<string> events = new() { "1;0" }; // EVENT_POWER_UP
        static int credit;
        static string keys = string.Empty;

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: UcbBoard PORT_LINK [CREDIT_CENTS]");
                return 2;
            }
            credit = args.Length > 1 ? int.Parse(args[1]) : 1000;

            if (openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                Console.Error.WriteLine($"openpty failed: errno {Marshal.GetLastWin32Error()}");
                return 1;
            }
            // The slave stays open here, so the port keeps working while the program under test
            // closes and reopens it.
            var far = new FileInfo($"/proc/self/fd/{slave}").LinkTarget;
            File.Delete(args[0]);
            File.CreateSymbolicLink(args[0], far);
            Console.WriteLine($"UCB stand-in on {args[0]} -> {far}, credit {credit}");

            var pending = new StringBuilder();
            var chunk = new byte[4096];
            nint n;
            while ((n = read(master, chunk, chunk.Length)) > 0)
            {
                pending.Append(Encoding.Latin1.GetString(chunk, 0, (int)n));
                foreach (var request in TakeFrames(pending))
                {
                    Console.WriteLine($"<- {Escape(request)}");
                    var reply = Answer(request);
                    if (reply == null)
                        continue;
                    Console.WriteLine($"-> {Escape(reply)}");
                    var bytes = Encoding.Latin1.GetBytes(reply);
                    write(master, bytes, bytes.Length);
                }
            }
            return 0;
        }

        /// <summary>
        /// Takes each whole STX ... CR LF frame out of the pending bytes; bytes outside a frame are
        /// dropped.
        /// </summary>
        static IEnumerable<string> TakeFrames(StringBuilder pending)
        {
            var frames = new List<string>();
            while (true)
            {
                var text = pending.ToString();
                var start = text.IndexOf(STX);
                if (start < 0)
                {
                    if (text.Length > 0)
                        Console.WriteLine($"ignored {Escape(text)}");
                    pending.Clear();
                    break;
                }
                if (start > 0)
                    Console.WriteLine($"ignored {Escape(text[..start])}");
                var end = text.IndexOf("\r\n", start, StringComparison.Ordinal);
                if (end < 0)
                {
                    pending.Remove(0, start);
                    break;
                }
                frames.Add(text[(start + 1)..end]);
                pending.Remove(0, end + 2);
            }
            return frames;
        }

        static string Reply(string header, string data) => $"{STX}{header};{data}\r\n";

        static readonly string Ok = $"{STX}\r\n";

        static string Answer(string request)
        {
            switch (request)
            {
                case "status?":
                    return Reply("status", $"{settings["door"]}0;{credit};F{settings["temp"]};H0;S0;R0");
                case "Funds?":
                    return Reply("credit", $"{credit};0");
                case "sels?":
                    return Reply("sels", string.Concat(Selections().Select(s => s + ";")));
                case "escrow":
                    events.Add($"20;{credit}"); // EVENT_ESCROW: the credit is paid back
                    credit = 0;
                    return Ok;
                case "REV?":
                    return Reply("REV", "STUB1-1.05");
                case "DEX?":
                    return $"{STX}{Audit()}{ETX}";
                case "read?":
                    return string.Concat(settings.Select(s => Reply(s.Key, s.Value))) + ETX;
                case "disabled?":
                    return Reply("disabled", settings["disabled"]);
                case "discount?":
                    return Reply("discount", settings["discount"]);
                case "events?":
                    var list = string.Join(";", events);
                    events.Clear();
                    return Reply("events", list);
                case "slaves?":
                    return Reply("slaves", settings["slaves"]);
            }

            if (request.StartsWith("price?"))
            {
                var sel = request["price?".Length..];
                var price = Price(sel);
                var discounted = price - price * Number(settings["discount"]) / 100;
                return Reply("price", $"{price};{discounted};S{(Available(sel) ? 0 : 6)};{credit}");
            }

            var parts = request.Split(';');
            if (parts.Length < 2)
                return null;
            switch (parts[0])
            {
                case "sell":
                    return Reply("result", $"S{Vend(parts[1], parts.Length > 2 ? parts[2] : null)};{credit};S0");
                case "key":
                    return Reply("display", Key(parts[1]));
                case "LED":
                    settings["led"] = string.Join(";", parts.Skip(1));
                    return Ok;
                case "MAXCREDIT":
                    settings["maxcredit"] = string.Join(";", parts.Skip(1));
                    return Ok;
            }

            // Any other "name;value" is a setting; sel.<selection> sets that selection's price.
            settings[parts[0]] = string.Join(";", parts.Skip(1));
            return Reply("stored", $"{parts[0]};{settings[parts[0]]}");
        }

        static IEnumerable<string> Selections() =>
            settings.Keys.Where(k => k.StartsWith("sel.")).Select(k => k["sel.".Length..]);

        static int Number(string text) => int.TryParse(text, out var value) ? value : 0;

        static int Price(string sel) => settings.TryGetValue($"sel.{sel}", out var price) ? Number(price) : 0;

        static bool Available(string sel) =>
            settings.ContainsKey($"sel.{sel}") && !settings["disabled"].Split(';', ',').Contains(sel);

        /// <summary>
        /// Vends a selection at its own price, or at the price sent with the request: 3 when sold, 6
        /// when the selection is not available, 7 when the credit is short.
        /// </summary>
        static int Vend(string sel, string askedPrice)
        {
            if (!Available(sel))
            {
                events.Add($"35;{sel}"); // EVENT_SELECTION_UNAVAIL
                return 6;
            }
            var price = askedPrice != null ? Number(askedPrice) : Price(sel);
            if (price > credit)
            {
                events.Add($"19;{sel}"); // EVENT_SELECTION_FAILED
                return 7;
            }
            credit -= price;
            sales[sel] = sales.GetValueOrDefault(sel) + 1;
            events.Add($"18;{sel}"); // EVENT_SELECTION_OK
            return 3;
        }

        /// <summary>
        /// Keys build up a selection number on the display; the third key shows that selection's
        /// price, or NA, and starts over.
        /// </summary>
        static string Key(string key)
        {
            keys += key;
            if (keys.Length < 3)
                return keys;
            var shown = Available(keys) ? $"{keys} {Price(keys)}" : $"{keys} NA";
            keys = string.Empty;
            return shown;
        }

        /// <summary>
        /// A DEX-style audit: the machine, then per selection its price, vends and sales value.
        /// </summary>
        static string Audit()
        {
            var audit = new StringBuilder("DXS*STUB1*VA*V0/6*1\r\n");
            foreach (var sel in Selections())
            {
                var sold = sales.GetValueOrDefault(sel);
                audit.Append($"PA1*{sel}*{Price(sel)}\r\nPA2*{sold}*{sold * Price(sel)}\r\n");
            }
            audit.Append("DXE*1*1\r\n");
            return audit.ToString();
        }

        static string Escape(string text) =>
            text.Replace("\x02", "<STX>").Replace("\x03", "<ETX>").Replace("\r", "\\r").Replace("\n", "\\n");
    }
}
