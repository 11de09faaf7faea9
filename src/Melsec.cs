/*
 * Subclasses PlcBase without adding members; the constructor passes its communication object,
 * configuration and logger unchanged to the base.
 */
namespace PRIRATIX.Device.PLC
{
    public class Melsec:PlcBase
    {
        public Melsec(IPlcComm comm, PlcConfig config, PRIRATIX.Modular.Log.Logger log) : base(comm, config, log)
        {
        }
    }
}
