using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Common.Persistence.Reflection;
using QUADATO.Harness.Core.Reflection;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Graphics.Interfaces;

namespace QUADATO.Harness.Exchange.DXF
{
    /// <summary>
    /// DXF Exchange component extension initializer
    /// </summary>
    internal class ExchangeDXFInitializer : IAssemblyInitializer
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ExchangeDXFInitializer()
        {
        }

        /// <summary>
        /// Register object value parsers in IoC
        /// </summary>
        /// <param name="serialization"></param>
        public void RegisterParsers(ClassSerializationInfoCollection serialization)
        {
        }

        /// <summary>
        /// Register all object instances to build application
        /// </summary>
        public void RegisterIoC()
        {
            // Import and export each get a new exchange per request, with separate colour
            // inversion settings.
            SimpleIoCContainer.Register(typeof(IImportSymbol), LifeDefinition.Transient, () => new DxfExchange(Settings.Common.DXFUseColorInversionIm), null);
            SimpleIoCContainer.Register(typeof(IExportSymbol), LifeDefinition.Transient, () => new DxfExchange(Settings.Common.DXFUseColorInversionEx), null);
        }
    }
}
