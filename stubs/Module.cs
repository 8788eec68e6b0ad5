// Stand-in for the Artemis host: module registration, operation handler contracts and common utilities.
using System;
using System.Linq;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Melmedex.Artemis.Module.Contracts.Providers
{
    public interface IModuleProvider
    {
        string Identifier { get; }

        void Register(IConfigContainer container);
    }

    public interface IConfigContainer
    {
        IServiceCollection Services { get; }

        void RegisterOperationHandlersInAssembly<T>(IModuleProvider provider);
    }

    /// <summary>The host's container: registers every operation handler of a module's assembly.</summary>
    public class ConfigContainer : IConfigContainer
    {
        public IServiceCollection Services { get; } = new ServiceCollection();

        public void RegisterOperationHandlersInAssembly<T>(IModuleProvider provider)
        {
            foreach (var type in typeof(T).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
            foreach (var handler in type.GetInterfaces()
                         .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IOperationHandler<>)))
                Services.TryAddScoped(handler, type);
        }
    }
}

namespace Melmedex.Artemis.Module.Contracts.Handlers.Operations
{
    public interface IOperationHandler<TOperation>
    {
    }

    public interface IOperationRuntime
    {
    }
}

namespace Melmedex.Artemis.Module.Contracts.Attributes
{
    public static class OperationScope
    {
        [AttributeUsage(AttributeTargets.Class)]
        public class RequirePhysics : Attribute
        {
            public RequirePhysics(Type physicsOptions)
            {
            }
        }
    }
}

namespace Melmedex.Artemis.Common.Util
{
    public static class MathUtil
    {
        public static double Truncate(double value, int decimals)
        {
            var factor = Math.Pow(10, decimals);
            return Math.Truncate(value * factor) / factor;
        }
    }
}
