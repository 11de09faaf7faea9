/*
 * Adds nothing to PlcBase; its constructor only forwards comm, config and log.
 */
using S7.Net;

namespace PRIRATIX.Device.PLC
{
    public class Siemens : PlcBase
    {
        public Siemens(IPlcComm comm, PlcConfig config, PRIRATIX.Modular.Log.Logger log)
            :base(comm,config,log)
        { }
    }
}
