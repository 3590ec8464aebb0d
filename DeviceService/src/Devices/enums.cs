/*
 * Numeric codes for board events and machine states; the state values line up with the single
 * digit that the status reply carries.
 */
namespace DeviceService.Devices
{
    /// <summary>
    /// Each event has an explicit number, from 0 to 37.
    /// </summary>
    public enum UCBEventTypes
    {
        EVENT_NULL = 0,
        EVENT_POWER_UP = 1,
        EVENT_DOOR_OPEN = 2,
        EVENT_DOOR_CLOSE = 3,
        EVENT_AUDIT_READOUT = 4,
        EVENT_COIN_IN_CASHBOX = 5,
        EVENT_COIN_IN_TUBE = 6,
        EVENT_COIN_OUT = 7,
        EVENT_COIN_PAYOUT = 8,
        EVENT_COIN_REJECT = 9,
        EVENT_BILL_IN = 10,
        EVENT_BILL_ESCROW = 11,
        EVENT_BILL_OUT = 12,
        EVENT_BILL_REJECT = 13,
        EVENT_CARD_IN = 14,
        EVENT_CARD_REVALUE_LIMIT = 15,
        EVENT_CARD_OUT = 16,
        EVENT_SELECTION_START = 17,
        EVENT_SELECTION_OK = 18,
        EVENT_SELECTION_FAILED = 19,
        EVENT_ESCROW = 20,
        EVENT_ASK_CHANGE = 21,
        EVENT_TOKEN_IN_CASHBOX = 22,
        EVENT_TOKEN_IN_TUBE = 23,
        EVENT_TOKEN_IN = 24,
        EVENT_TOKEN_ESCROW = 25,
        EVENT_FORCE_ESCROW = 26,
        EVENT_STACKER_FULL = 27,
        EVENT_SELECTION_WIN = 28,
        EVENT_BILL_RECYCLE = 29,
        EVENT_BILL_MANUAL_FILL_RECYCLE = 30,
        EVENT_BILL_MANUAL_DISPENSE = 31,
        EVENT_BILL_TRANSFER_RECYCLE = 32,
        EVENT_HEALTH_TIMEOUT_ON = 33,
        EVENT_HEALTH_TIMEOUT_OFF = 34,
        EVENT_SELECTION_UNAVAIL = 35,
        EVENT_BILL_PAYOUT = 36,
        EVENT_PROGRAMMING_OPTION_SAVING = 37
    }

    /// <summary>
    /// ParseMachineStatus maps a digit to these values, so "0" is READY and "8" is
    /// PROGRAMMING_MODE. TryPorts accepts only READY and READY_EXACT_CHANGE as a found board.
    /// </summary>
    public enum UCBMachineStatus
    {
        READY = 0,
        READY_EXACT_CHANGE = 1,
        SELECTION_START_MOTOR_START_MOVING = 2,
        SELECTION_OK = 3,
        SELECTION_FAILED = 4,
        SELECTION_LOCKED = 5,
        SELECTION_NOT_AVAILABLE = 6,
        SELECTION_ISUFFICIENT_FUNDS = 7,
        PROGRAMMING_MODE = 8,
        /// <summary>
        /// Fallback for any status text that doesn't parse.
        /// </summary>
        UNKNOWN = 9,
    }
}
