// Stand-in for the Artemis host: meshes, Hydra meshing defaults, and the physics-aware meshing contracts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.State.Operations.Intermediate;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Pam.Contracts.Contexts;
using Melmedex.Artemis.Mesh.Pam.Contracts.Handlers.Operations.PamOperationHandlers;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Microsoft.Extensions.Logging;

namespace Melmedex.Artemis.Mesh.Data.Contracts.Views
{
    public interface IMeshView
    {
        IReadOnlyCollection<int> GetElements(IBodyView body, ITopologyView topology);
        double GetEdgeLength(IEdgeView edge);
        double GetFaceArea(IFaceView face);
    }

    /// <summary>A mesh: the ids of the elements on each body, face and edge.</summary>
    public class MeshView : IMeshView
    {
        public Dictionary<ITopologyView, int[]> Elements { get; } = new();

        public IReadOnlyCollection<int> GetElements(IBodyView body, ITopologyView topology) => Elements[topology ?? body];

        public double GetEdgeLength(IEdgeView edge) => edge.Length;

        public double GetFaceArea(IFaceView face) => ((FaceView)face).Area;
    }
}

namespace Melmedex.Artemis.Mesh.Hydra.Util
{
    public static class HydraUtil
    {
        public static List<IBodyView> FindSweepableBodiesOnParts(GeometryView geometry, ICollection<IPartView> parts) =>
            geometry.GetAllBodies().Where(b => b is BodyView { Sweepable: true } && parts.Contains(b.Part)).ToList();
    }

    public static class MeshingDefaultsUtil
    {
        public enum EngineeringIntent { None, Structural }

        // Fidelity A gives 10 elements along the diagonal, each step up to E 10 more.
        private static double Divisions(SolutionFidelity fidelity) => 10 * ((int)fidelity + 1);

        public static double CalculateMaxFaceSize(EngineeringIntent intent, double diagonal, SolutionFidelity fidelity) =>
            diagonal / Divisions(fidelity) / (intent == EngineeringIntent.Structural ? 2 : 1);

        public static double CalculateMaxSize(EngineeringIntent intent, double diagonal, SolutionFidelity fidelity) =>
            2 * diagonal / Divisions(fidelity);

        public static double CalculateMinSize(EngineeringIntent intent, double diagonal, SolutionFidelity fidelity) =>
            CalculateMaxFaceSize(intent, diagonal, fidelity) / 20;

        public static double CalculateGrowthRate(EngineeringIntent intent) =>
            intent == EngineeringIntent.Structural ? 1.2 : 1.5;

        public static double CalculateCurvatureNormalAngle(EngineeringIntent intent, SolutionFidelity fidelity) =>
            Math.PI / 180 * (36 - 6 * (int)fidelity) / (intent == EngineeringIntent.Structural ? 2 : 1);
    }
}

namespace Melmedex.Artemis.Mesh.Pam.Contracts.Contexts
{
    public class PhysicsAwareMeshingContext
    {
        public SimulationState Simulation { get; init; }
        public GeometryView Geometry { get; init; }
        public Location FullLocationScope { get; init; }
        public MeshWorkspace MeshWorkspace { get; init; }
        public IMeshView LatestMesh { get; init; }
        public PhysicsAwareMeshingStep LatestStep { get; init; }
        public ILogger Logger { get; init; }
    }
}

namespace Melmedex.Artemis.Mesh.Pam.Contracts.Handlers.Operations
{
    public abstract class GeneratePamMeshControls : IOperationHandler<GeneratePhysicsAwareMeshControlsOperation>
    {
        public abstract string RequiredMeshBacking { get; }

        public abstract ArtemisPamOperations.GeneratePamControls Execute(GeneratePhysicsAwareMeshControlsOperation operation,
            PhysicsAwareMeshingContext context);
    }
}

namespace Melmedex.Artemis.Mesh.Pam.Contracts.Handlers.Operations.PamOperationHandlers
{
    public static class ArtemisPamOperations
    {
        public abstract class GeneratePamControls
        {
            protected GeneratePamControls(GeneratePhysicsAwareMeshControlsOperation operation, PhysicsAwareMeshingContext context)
            {
                Context = context;
            }

            public PhysicsAwareMeshingContext Context { get; }

            public abstract Task<GeneratePhysicsAwareMeshControlsOperationOutput> StartOperation(IOperationRuntime runtime);
        }
    }
}

namespace Melmedex.Artemis.Data.Contracts.State.Operations
{
    public class GeneratePhysicsAwareMeshControlsOperation
    {
    }
}

namespace Melmedex.Artemis.Data.Contracts.State.Operations.Intermediate
{
    public enum GeneratedMeshControlIntent { SizingAccepted, MeshingAccepted, BothSizingAndMeshingAccepted }

    public class PhysicsAwareMeshingStep
    {
        public GeneratedMeshControlIntent GeneratedControlIntent { get; set; }
        public List<MeshingControlDto> GeneratedControls { get; set; }
        public AimGlobalFidelitySettingDto GlobalSettings { get; set; }
        public GlobalModelingOptions ModelingOptions { get; set; }
    }
}

namespace Melmedex.Artemis.Data.Contracts.State.Operations.Outputs
{
    public class GeneratePhysicsAwareMeshControlsOperationOutput
    {
        public Guid SimulationSnapshotId { get; set; }
        public PhysicsAwareMeshingStep Step { get; set; }
    }
}
