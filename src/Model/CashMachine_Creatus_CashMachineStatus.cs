namespace solbeto.Model
{
    /// <summary>
    /// The cash machine state a time-stamping screen shows while it reads the box's balance, as
    /// the screens store it in CashMachineStatus (1 online, 2 error, 3 working).
    /// </summary>
    public enum CashMachine_Creatus_CashMachineStatus
    {
        Online = 1,
        Error = 2,
        Workings = 3,
        Min_Stacker = 4
    }
}
