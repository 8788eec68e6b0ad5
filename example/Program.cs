// The host's part: registers the MapdlPAM plug-in on the Artemis stand-in and runs both PAM steps on a small model.
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.State.Operations.Intermediate;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Pam.Contracts.Contexts;
using Melmedex.Artemis.Mesh.Pam.Contracts.Handlers.Operations;
using Melmedex.Artemis.Mesh.Pam.Mapdl.Providers;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Providers;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Coupling;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Coupling.Contacts;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Coupling;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Structural;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// Builds a dependency injection container, lets the MapdlPAM provider register its services in it,
// and resolves the handler for the physics-aware mesh controls operation. It then runs that
// handler twice on a hand-built model of two bodies with a frictional contact and a bolt. The
// first run gets no earlier mesh or step. The second run gets a baseline mesh and the first run's
// step. Both runs share the handler, simulation, geometry, workspace and logger factory, and each
// prints the global size settings and every generated control.
var container = new ConfigContainer();
var provider = new MapdlPamProvider();
provider.Register(container);
using var services = container.Services.BuildServiceProvider();
using var scope = services.CreateScope();
// The service is cast to the concrete GeneratePamMeshControls type so that RequiredMeshBacking can
// be read. The cast throws if the registration resolves to any other implementation.
var handler = (GeneratePamMeshControls)scope.ServiceProvider
    .GetRequiredService<IOperationHandler<GeneratePhysicsAwareMeshControlsOperation>>();
Console.WriteLine($"{provider.Identifier}: {handler.GetType().Name} on {handler.RequiredMeshBacking}");
using var loggerFactory = LoggerFactory.Create(logging => logging.AddSimpleConsole());

// One part of two solid bodies, in contact on faces 11 and 12, bolted through faces 13 and 14.
var part = new PartView { Id = 1, BoundingBox = new(new(0, 0, 0), new(0.3, 0.4, 1.2)) };
var body1 = new BodyView { Id = 2, Part = part };
var body2 = new BodyView { Id = 3, Part = part };
part.Bodies.AddRange([body1, body2]);
var contactFace1 = new FaceView { Id = 11, Bodies = [body1], Area = 0.04 };
var contactFace2 = new FaceView { Id = 12, Bodies = [body2], Area = 0.04 };
var boltHead = new FaceView { Id = 13, Bodies = [body1], Area = 0.0016 };
var boltTail = new FaceView { Id = 14, Bodies = [body2], Area = 0.0016 };
// The ids used by the locations below (1 for the part, 11 and 12 for the contact faces, 13 and 14
// for the bolt faces) match the Id values of the views passed here.
var geometry = new GeometryView(part, body1, body2, contactFace1, contactFace2, boltHead, boltTail);

// This Guid is the dictionary key of the frictional behavior and is also stored in the Contact's
// ContactBehavior, which ties the two objects together.
var frictional = Guid.NewGuid();
var simulation = new SimulationState();
simulation.AuxiliaryDefinitions[frictional] = new ObjectState
    { BaseDefinition = new ContactBehavior { Type = ContactBehaviorType.Frictional } };
simulation.PhysicsRegions[Guid.NewGuid()] = new PhysicsRegionState
{
    BaseDefinition = new StructuralPhysicsRegion { Location = new Location { Ids = [1] } },
    PhysicsConditions =
    {
        [Guid.NewGuid()] = new ObjectState
        {
            BaseDefinition = new Contact
                { Location = new Location { Ids = [11] }, Location2 = new Location { Ids = [12] }, ContactBehavior = frictional }
        },
        [Guid.NewGuid()] = new ObjectState
        {
            BaseDefinition = new BoltConnection
                { HeadPeriphery = new Location { Ids = [13] }, TailPeriphery = new Location { Ids = [14] } }
        }
    }
};
// Both runs use this one workspace, so they share the same fidelity setting.
var workspace = new MeshWorkspace { Fidelity = SolutionFidelity.C };

// The first step starts from nothing: it has no earlier mesh and no earlier step.
var step1 = Run("Step 1", null, null);
// Only the array lengths matter here: 16 elements on face 11, 25 on face 12 and 4 on each bolt
// face. The element numbers are left at their default values.
var baselineMesh = new MeshView
    { Elements = { [contactFace1] = new int[16], [contactFace2] = new int[25], [boltHead] = new int[4], [boltTail] = new int[4] } };
// The second step's result is printed by Run, but the returned step is not kept.
Run("Step 2", baselineMesh, step1);

PhysicsAwareMeshingStep Run(string name, IMeshView latestMesh, PhysicsAwareMeshingStep latestStep)
{
    var context = new PhysicsAwareMeshingContext
    {
        Simulation = simulation, Geometry = geometry, MeshWorkspace = workspace, LatestMesh = latestMesh,
        LatestStep = latestStep, Logger = loggerFactory.CreateLogger(name)
    };
    // StartOperation is called with null, and the operation's result is read in place before
    // anything is printed.
    var step = handler.Execute(new GeneratePhysicsAwareMeshControlsOperation(), context).StartOperation(null).Result.Step;
    // This cast throws if the step's size function is anything other than UserDefined.
    var sizes = (AimGlobalFidelitySettingDto.SizeFunction.UserDefined)step.GlobalSettings.SizeFunctionMethod;
    Console.WriteLine($"{name}: {step.GeneratedControlIntent}; max face size {sizes.MaximumFaceSize.Value:G4}, " +
                      $"max size {sizes.MaximumSize.Value:G4}, min size {sizes.MinimumSize.Value:G4}, growth rate {sizes.GrowthRate}");
    foreach (var control in step.GeneratedControls)
        Console.WriteLine($"  {control.GetType().Name} on [{string.Join(", ", control.Location.Ids)}]" +
                          (control is FidelityRefinement refinement ? $" size {refinement.Detail.Value:G4}" : ""));
    return step;
}
