/*
 * Plugs the MAPDL mesh module into a host container under the identifier "MapdlPAM", first adding
 * its services and then its operation handlers.
 */
using Melmedex.Artemis.Mesh.Pam.Mapdl.Composition;
using Melmedex.Artemis.Module.Contracts.Providers;

namespace Melmedex.Artemis.Mesh.Pam.Mapdl.Providers;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
/// <summary>
/// Provider implementation of <see cref="IModuleProvider" />.
/// </summary>
public class MapdlPamProvider : IModuleProvider
{
    public string Identifier => "MapdlPAM";

    public void Register(IConfigContainer container)
    {
        container.Services.AddMapdlMeshModule();
        // Scans the assembly that holds MapdlPamProvider for operation handlers and passes this
        // provider instance along with them.
        container.RegisterOperationHandlersInAssembly<MapdlPamProvider>(this);
    }
}
