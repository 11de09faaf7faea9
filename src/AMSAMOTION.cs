/*
 * Another PLC brand type; its constructor only forwards the transport, config and logger to
 * PlcBase.
 */
using PRIRATIX.Modular.Log;

namespace PRIRATIX.Device.PLC
{
    /// <summary>
    /// Amsamotion PLC
    /// </summary>
    public class AMSAMOTION : PlcBase
    {
        public AMSAMOTION(IPlcComm comm, PlcConfig config, Logger log) : base(comm, config, log)
        {

        }
    }
}
