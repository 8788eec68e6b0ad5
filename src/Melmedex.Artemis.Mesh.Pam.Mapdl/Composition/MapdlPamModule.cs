/*
 * Adds one registration to an IServiceCollection that maps the physics-aware mesh controls
 * operation to its handler, and returns the same collection so registrations can be chained.
 */
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Microsoft.Extensions.DependencyInjection;

using Handlers=Melmedex.Artemis.Mesh.Pam.Mapdl.Handlers.Operations;
using Data = Melmedex.Artemis.Data.Contracts.State.Operations;

namespace Melmedex.Artemis.Mesh.Pam.Mapdl.Composition
{
    public static class MapdlPamModule
    {
        public static IServiceCollection AddMapdlMeshModule(this IServiceCollection services)
        {
            // Scoped lifetime means each DI scope that resolves this handler interface gets its
            // own GeneratePamControlsHandler instance.
            services.AddScoped<IOperationHandler<Data::GeneratePhysicsAwareMeshControlsOperation>,
                Handlers::GeneratePamControlsHandler>();

            return services;
        }
    }
}
