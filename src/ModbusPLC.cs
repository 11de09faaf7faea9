/*
 * Adds nothing to PlcBase; its constructor only forwards comm, config and log.
 */
namespace PRIRATIX.Device.PLC
{
    public class ModbusPLC : PlcBase
    {
        public ModbusPLC(IPlcComm comm, PlcConfig config, PRIRATIX.Modular.Log.Logger log)
            : base(comm, config, log)
        {
        }
    }
}
