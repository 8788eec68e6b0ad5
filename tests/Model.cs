/*
 * Builds a small simulation in memory and runs it through MapdlPamProvider's registration, so
 * tests reach the handler the way the container resolves it. Construction adds part 1 with bodies
 * 2 and 3 and a structural region on the part. Tests then add faces with mesh element counts,
 * contact behaviors, conditions and user controls, all held in the public fields and the private
 * views list. Run builds a fresh container and handler each time but reuses that state, so passing
 * an earlier step's result chains step 1 into step 2 over the same geometry and mesh. Controls
 * renders a step's controls as short strings for assertions.
 */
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
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Structural;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Melmedex.Artemis.Mesh.Pam.Mapdl.Tests;

/// <summary>
/// A structural region on part 1 (diagonal 13) with solid bodies 2 and 3, run through the handler that
/// <see cref="MapdlPamProvider" /> registers.
/// </summary>
internal class Model
{
    /// <summary>
    /// The box runs from (0,0,0) to (3,4,12), so its diagonal is √(9 + 16 + 144) = √169 = 13, the
    /// figure the tests' expected sizes are built on.
    /// </summary>
    public readonly PartView Part = new() { Id = 1, BoundingBox = new(new(0, 0, 0), new(3, 4, 12)) };
    public readonly BodyView Body2, Body3;
    /// <summary>
    /// The region is placed on the whole part; a test can narrow it to bodies by reassigning
    /// BaseDefinition.Location.
    /// </summary>
    public readonly PhysicsRegionState Region = new() { BaseDefinition = new StructuralPhysicsRegion { Location = At(1) } };
    public readonly SimulationState Simulation = new();
    public readonly MeshView Mesh = new();
    /// <summary>
    /// Not readonly, because a test may swap the whole workspace. The swap must come before any
    /// UserControl call, since those write into whichever workspace is current.
    /// </summary>
    public MeshWorkspace Workspace = new() { Fidelity = SolutionFidelity.C };
    /// <summary>
    /// Null unless a test assigns one; it is passed into the context as is.
    /// </summary>
    public ILogger Logger;
    /// <summary>
    /// Every view added so far, in order; it is copied into a GeometryView on each Run.
    /// </summary>
    private readonly List<ITopologyView> views = [];

    public Model(bool sweepable = false)
    {
        // The part goes in first. It is not a body, so Add does not list it among its own Bodies.
        Add(Part);
        Body2 = Add(new BodyView { Id = 2, Part = Part, Sweepable = sweepable });
        Body3 = Add(new BodyView { Id = 3, Part = Part, Sweepable = sweepable });
        // Stored under a fresh id; the Model keeps only the region object itself as a field.
        Simulation.PhysicsRegions[Guid.NewGuid()] = Region;
    }

    public static Location At(params int[] ids) => new() { Ids = [.. ids] };

    public T Add<T>(T view) where T : ITopologyView
    {
        views.Add(view);
        // Bodies are also listed on part 1, so the part's Bodies includes every body added,
        // including later shell or wire bodies.
        if (view is IBodyView body) Part.Bodies.Add(body);
        return view;
    }

    public void Face(int id, BodyView body, double area, int elements) =>
        Mesh.Elements[Add(new FaceView { Id = id, Bodies = [body], Area = area })] = new int[elements];

    public Guid Behavior(ContactBehaviorType type)
    {
        // Stored among the simulation's auxiliary definitions. The returned id is what
        // Contact.ContactBehavior refers to, so clearing AuxiliaryDefinitions leaves a contact
        // with a behavior that cannot be found.
        var id = Guid.NewGuid();
        Simulation.AuxiliaryDefinitions[id] = new ObjectState { BaseDefinition = new ContactBehavior { Type = type } };
        return id;
    }

    public void Condition(DefinitionDto condition) =>
        Region.PhysicsConditions[Guid.NewGuid()] = new ObjectState { BaseDefinition = condition };

    public void UserControl(MeshingControlDto control) =>
        Workspace.Definitions[Guid.NewGuid()] = new ObjectState { BaseDefinition = control };

    /// <summary>Step 1 without a previous step; else step 2 on <see cref="Mesh" />.</summary>
    public PhysicsAwareMeshingStep Run(PhysicsAwareMeshingStep latestStep = null)
    {
        // A fresh container and scope on every call, so no handler instance survives between
        // steps; only the Model's fields carry state from one run to the next.
        var container = new ConfigContainer();
        new MapdlPamProvider().Register(container);
        using var scope = container.Services.BuildServiceProvider().CreateScope();
        var handler = (GeneratePamMeshControls)scope.ServiceProvider
            .GetRequiredService<IOperationHandler<GeneratePhysicsAwareMeshControlsOperation>>();
        // Views are copied now, so views added after this call show up only on the next Run. The
        // mesh is handed over only together with a previous step.
        var context = new PhysicsAwareMeshingContext
        {
            Simulation = Simulation, Geometry = new GeometryView([.. views]), MeshWorkspace = Workspace,
            LatestMesh = latestStep == null ? null : Mesh, LatestStep = latestStep, Logger = Logger
        };
        // The runtime is null, and .Result blocks until the task ends; an exception thrown inside
        // surfaces wrapped in an AggregateException.
        return handler.Execute(new GeneratePhysicsAwareMeshControlsOperation(), context).StartOperation(null).Result.Step;
    }

    /// <summary>Each control as its type, location ids and size.</summary>
    public static string[] Controls(PhysicsAwareMeshingStep step) => step.GeneratedControls
        .Select(c => $"{c.GetType().Name} [{string.Join(",", c.Location.Ids)}]" +
                     (c is FidelityRefinement r ? $" {r.Detail.Value:G4}" : "")).ToArray();
}
