/*
 * A PLC brand type that only passes its transport, config and logger to PlcBase.
 */
using PRIRATIX.Modular.Log;

namespace PRIRATIX.Device.PLC
{
    /// <summary>
    /// AB PLC
    /// </summary>
    public class AB : PlcBase
    {
        public AB(IPlcComm comm, PlcConfig config, Logger log) : base(comm, config, log)
        {

        }
    }
}
