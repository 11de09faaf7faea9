using PRIRATIX.Modular.Log;

namespace PRIRATIX.Modular.Redis
{
    /// <summary>
    /// Tag helper of one PLC. PlcBase only constructs it, with the PLC's logger.
    /// </summary>
    public class RedisTagHelper
    {
        public RedisTagHelper(Logger log)
        {
        }
    }
}
