/*
 * Checks that MapdlPamProvider wires its handler into a ConfigContainer. After Register, the
 * operation handler interface resolves from a service scope to a GeneratePamControlsHandler whose
 * required mesh backing is Hydra, and the provider reports the identifier MapdlPAM.
 */
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Mesh.Pam.Mapdl.Handlers.Operations;
using Melmedex.Artemis.Mesh.Pam.Mapdl.Providers;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Providers;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melmedex.Artemis.Mesh.Pam.Mapdl.Tests;

public class ProviderTests
{
    [Fact]
    public void Register_MakesTheContainerResolveTheHydraPamHandler()
    {
        var container = new ConfigContainer();
        var provider = new MapdlPamProvider();
        provider.Register(container);

        // The handler is resolved from a created scope, which is disposed when the test method
        // ends.
        using var scope = container.Services.BuildServiceProvider().CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IOperationHandler<GeneratePhysicsAwareMeshControlsOperation>>();

        Assert.Equal("MapdlPAM", provider.Identifier);
        Assert.Equal("Hydra", Assert.IsType<GeneratePamControlsHandler>(handler).RequiredMeshBacking);
    }
}
