/*
 * Checks step 2, which sizes contact faces, bolt faces and wire edges from the mesh. Every test
 * calls Run twice, passing step 1's result into the second call. The expected face sizes match
 * √(area ÷ elements), and equal sizes share one FidelityRefinement across locations. The tests
 * also cover how the returned intent changes with sweepable bodies and contact behavior, contacts
 * that are skipped, the error logged when a behavior cannot be found, and user controls keeping
 * their locations out of the generated ones.
 */
using Melmedex.Artemis.Data.Contracts.State.Operations.Intermediate;
using Melmedex.Artemis.Geometry.Data.Contracts.Data;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Coupling.Contacts;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Coupling;
using Microsoft.Extensions.Logging;
using Xunit;
using static Melmedex.Artemis.Mesh.Pam.Mapdl.Tests.Model;

namespace Melmedex.Artemis.Mesh.Pam.Mapdl.Tests;

public class SizingStepTests
{
    /// <summary>Contact faces 11 (on body 2: area 4 in 16 elements) and 12 (on body 3: area 4 in 25 elements).</summary>
    private static Model Contacted(ContactBehaviorType type, bool sweepable = false)
    {
        var model = new Model(sweepable);
        // These give sizes of √(4/16) = 0.5 for face 11 and √(4/25) = 0.4 for face 12.
        model.Face(11, model.Body2, 4, 16);
        model.Face(12, model.Body3, 4, 25);
        // One contact ties the two faces; its behavior is looked up by the id that Behavior
        // returns.
        model.Condition(new Contact { Location = At(11), Location2 = At(12), ContactBehavior = model.Behavior(type) });
        return model;
    }

    [Fact]
    public void ContactsAndBolts_AreSizedFromTheMeshAndNearEqualSizesMerged()
    {
        var model = Contacted(ContactBehaviorType.Frictional);
        // Face 13 gives √(1/4) = 0.5 and face 14 gives √(9/9) = 1.
        model.Face(13, model.Body2, 1, 4);
        model.Face(14, model.Body3, 9, 9);
        model.Condition(new Contact { Location = At(13), Location2 = At(14), ContactBehavior = model.Behavior(ContactBehaviorType.Frictional) });
        // The bolt's periphery faces each give √(0.01/4) = 0.05, so head and tail share one
        // control.
        model.Face(15, model.Body2, 0.01, 4);
        model.Face(16, model.Body3, 0.01, 4);
        model.Condition(new BoltConnection { HeadPeriphery = At(15), TailPeriphery = At(16) });

        // The inner Run is step 1; passing its result makes the outer call step 2 over the same
        // mesh.
        var step = model.Run(model.Run());

        // Face 14's own size of 1 is capped by face 13's limit, the square root of a quarter of its area.
        Assert.Equal(GeneratedMeshControlIntent.MeshingAccepted, step.GeneratedControlIntent);
        // Faces 11, 13 and 14 all end at 0.5 and so share one control, while face 12 keeps its own
        // 0.4.
        Assert.Equal(["FidelityRefinement [11,13,14] 0.5", "FidelityRefinement [12] 0.4", "FidelityRefinement [15,16] 0.05"],
            Controls(step));
    }

    [Fact]
    public void AfterElementRefinements_TheSameControlsComeBack()
    {
        var model = Contacted(ContactBehaviorType.Frictional, sweepable: true);
        // Sweepable bodies make step 1 emit element refinements as well as fidelity refinements.
        var first = model.Run();

        var step = model.Run(first);

        Assert.Equal(GeneratedMeshControlIntent.BothSizingAndMeshingAccepted, step.GeneratedControlIntent);
        // Assert.Equal compares the two lists element by element.
        Assert.Equal(first.GeneratedControls, step.GeneratedControls);
    }

    [Fact]
    public void ContactsNeedingNoSizingOrWithUnknownBehavior_AreSkipped()
    {
        var bonded = Contacted(ContactBehaviorType.Bonded);
        // Even with no sweepable body the intent is BothSizingAndMeshingAccepted here, whereas the
        // frictional contact in the first test gives MeshingAccepted.
        var step = bonded.Run(bonded.Run());
        Assert.Equal(GeneratedMeshControlIntent.BothSizingAndMeshingAccepted, step.GeneratedControlIntent);
        Assert.Empty(step.GeneratedControls);

        var unknown = Contacted(ContactBehaviorType.Frictional);
        // Clearing the definitions leaves the contact's behavior id pointing nowhere.
        unknown.Simulation.AuxiliaryDefinitions.Clear();
        // Captures the single error for the missing behavior, while the run still returns a step.
        var logger = new RecordingLogger();
        unknown.Logger = logger;
        Assert.Empty(unknown.Run(unknown.Run()).GeneratedControls);
        Assert.Single(logger.Errors);
    }

    [Fact]
    public void WireEdgesAreSizedAndUserSizingsNeverOverridden()
    {
        var model = Contacted(ContactBehaviorType.Rough);
        var edges = new List<IEdgeView>();
        // Wire body 5 is listed on part 1 as well. Its edges 51 (length 2) and 52 (length 4) get
        // no entries in the mesh.
        var wire = model.Add(new WireBodyView { Id = 5, Part = model.Part, Behavior = WireStructureBehavior.Wire, Edges = edges });
        edges.AddRange([model.Add(new EdgeView { Id = 51, Bodies = [wire], Length = 2 }), model.Add(new EdgeView { Id = 52, Bodies = [wire], Length = 4 })]);
        // Both edges share one control of 0.375, and the Rough contact faces are sized like the
        // frictional ones.
        Assert.Equal(["FidelityRefinement [11] 0.5", "FidelityRefinement [12] 0.4", "FidelityRefinement [51,52] 0.375"],
            Controls(model.Run(model.Run())));

        // These are added after the first runs, so only the next Run sees them; they claim face 11
        // and edge 51.
        model.UserControl(new FidelityRefinement { Location = At(11) });
        model.UserControl(new FidelityRefinement { Location = At(51) });

        // The generated controls lose exactly the user-owned locations and keep their sizes.
        Assert.Equal(["FidelityRefinement [12] 0.4", "FidelityRefinement [52] 0.375"], Controls(model.Run(model.Run())));
    }

    /// <summary>
    /// Keeps the formatted message of each Error-level entry and ignores every other level.
    /// IsEnabled answers true for every level, so each entry reaches Log.
    /// </summary>
    private class RecordingLogger : ILogger
    {
        public readonly List<string> Errors = [];

        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            if (logLevel == LogLevel.Error) Errors.Add(formatter(state, exception));
        }
    }
}
