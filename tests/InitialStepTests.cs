/*
 * Checks step 1 of the registered handler, the run with no previous step and no mesh, on the
 * Model's part with a bounding-box diagonal of 13 at fidelity C. Each test builds a fresh Model
 * and may change its bodies, the region's location, the workspace or the user controls before
 * calling Run. It then reads the returned step's intent, its generated controls as rendered by
 * Model.Controls, and the user-defined global sizes. Expected sizes come either from the
 * MeshingDefaultsUtil formulas or from numbers worked out by hand.
 */
using Melmedex.Artemis.Data.Contracts.State.Operations.Intermediate;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Xunit;
using static Melmedex.Artemis.Mesh.Hydra.Util.MeshingDefaultsUtil;
using UserDefined = Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh.AimGlobalFidelitySettingDto.SizeFunction.UserDefined;

namespace Melmedex.Artemis.Mesh.Pam.Mapdl.Tests;

public class InitialStepTests
{
    [Fact]
    public void SweepableBodies_GetFidelityAndElementRefinementsAndGlobalSizesFromTheDiagonal()
    {
        // Both bodies are sweepable here; with no sweepable body the same Model gives no controls,
        // as the next test shows.
        var step = new Model(sweepable: true).Run();

        Assert.Equal(GeneratedMeshControlIntent.SizingAccepted, step.GeneratedControlIntent);
        // 0.2167 is 13/60 = 0.21666… printed at G4 precision, which is half of the 13/30 maximum
        // face size that fidelity C gives below.
        Assert.Equal(["FidelityRefinement [2,3] 0.2167", "ElementRefinement [2,3]"], Model.Controls(step));
        var sizes = (UserDefined)step.GlobalSettings.SizeFunctionMethod;
        // For fidelity C, Divisions is 10 × 3 = 30, so with intent None these are 13/30 ≈ 0.4333,
        // 2 × 13/30 ≈ 0.8667 and 13/30/20 ≈ 0.0217.
        Assert.Equal(CalculateMaxFaceSize(EngineeringIntent.None, 13, SolutionFidelity.C), sizes.MaximumFaceSize.Value);
        Assert.Equal(CalculateMaxSize(EngineeringIntent.None, 13, SolutionFidelity.C), sizes.MaximumSize.Value);
        Assert.Equal(CalculateMinSize(EngineeringIntent.None, 13, SolutionFidelity.C), sizes.MinimumSize.Value);
        Assert.Equal(MidsideNodeSettings.Maintain, step.ModelingOptions.MidsideNodes);
    }

    [Fact]
    public void InsightOffOrNothingSweepable_GivesNoControls()
    {
        var insightOff = new Model(sweepable: true);
        // The whole workspace is replaced, so its Fidelity is the enum default A rather than the
        // Model's C.
        insightOff.Workspace = new MeshWorkspace
        {
            GlobalFidelity = new AimGlobalFidelitySettingDto { SizeFunctionMethod = new UserDefined { AutomaticPhysicsMeshing = false } }
        };
        var step = insightOff.Run();
        Assert.Equal(GeneratedMeshControlIntent.MeshingAccepted, step.GeneratedControlIntent);
        Assert.Empty(step.GeneratedControls);

        // A default Model has no sweepable bodies, yet the intent stays SizingAccepted even though
        // nothing is generated.
        step = new Model().Run();
        Assert.Equal(GeneratedMeshControlIntent.SizingAccepted, step.GeneratedControlIntent);
        Assert.Empty(step.GeneratedControls);
    }

    [Fact]
    public void ShellBody_DropsTheFidelityRefinementAndTruncatesGlobalValues()
    {
        var model = new Model(sweepable: true);
        // Add also lists shell body 4 on part 1, and the region is then narrowed to bodies 2 and
        // 3, so body 4 lies on the part but outside the region.
        model.Add(new ShellBodyView { Id = 4, Part = model.Part });
        model.Region.BaseDefinition.Location = Model.At(2, 3);

        var step = model.Run();

        Assert.Equal(["ElementRefinement [2,3]"], Model.Controls(step));
        var sizes = (UserDefined)step.GlobalSettings.SizeFunctionMethod;
        // 13/60 = 0.21666… cut to four decimals gives 0.2166, where rounding would give 0.2167.
        // The minimum is 0.21666…/20 = 0.010833…, cut to 0.0108.
        Assert.Equal(0.2166, sizes.MaximumFaceSize.Value);
        Assert.Equal(0.0108, sizes.MinimumSize.Value);
    }

    [Fact]
    public void UserFidelityRefinement_KeepsItsBodyOutOfTheGeneratedOne()
    {
        var model = new Model(sweepable: true);
        // The user's control lives in Workspace.Definitions. Only the generated FidelityRefinement
        // loses body 2; the ElementRefinement keeps it.
        model.UserControl(new FidelityRefinement { Location = Model.At(2) });

        Assert.Equal(["FidelityRefinement [3] 0.2167", "ElementRefinement [2,3]"], Model.Controls(model.Run()));
    }
}
