using PRIRATIX.Modular.Log;

namespace PRIRATIX.Modular.Redis
{
    /// <summary>
    /// Tag helper of one PLC; it keeps the PLC's logger.
    /// </summary>
    public class RedisTagHelper
    {
        private readonly Logger log;

        public RedisTagHelper(Logger log)
        {
            this.log = log;
        }
    }
}
