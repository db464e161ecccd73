/*
 * Builds the Autofac container on first read and returns the same one afterwards; assigning it
 * replaces the container the getter hands out.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Autofac.Builder;

namespace AvayaOneXV3Integration
{
    [ExcludeFromCodeCoverage]
    public static class IocContainer
    {
        public static IContainer Container
        {
            get
            {
                if (container == null)
                {
                    var builder = new ContainerBuilder();
                    // The logger, call manager and call list are single shared instances. Headset
                    // providers and softphone adaptors are created per resolve and, being
                    // externally owned, are disposed by their users, not by the container.
                    builder.RegisterType<Log>().As<ILogger>().SingleInstance();
                    builder.RegisterType<CallManager>().As<ICallManager>().SingleInstance();
                    builder.RegisterType<HeadsetProvider>().As<IHeadsetProvider>().ExternallyOwned();
                    builder.RegisterType<Calls>().As<ICalls>().SingleInstance();
                    builder.RegisterType<SoftphoneAdaptor>().As<ISoftphone>().ExternallyOwned();
                    container = builder.Build(ContainerBuildOptions.None);
                }
                return container;
            }
            set { container = value; }
        }
        private static IContainer container;
    }
}
