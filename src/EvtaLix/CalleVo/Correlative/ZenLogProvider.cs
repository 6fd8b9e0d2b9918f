/*
 * Implements ILogProvider through one shared instance; each GetLog call creates a new ZenLog for
 * the given name, and nothing is cached.
 */
using arivis.amber;

namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    internal class ZenLogProvider : ILogProvider
    {
        #region Fields

        public static ZenLogProvider Instance = new ZenLogProvider();

        #endregion Fields

        #region Constructors

        private ZenLogProvider() { }

        #endregion Constructors

        #region Methods

        public ILog GetLog(string name)
        {
            return new ZenLog(name);
        }
        #endregion Methods
    }
}
