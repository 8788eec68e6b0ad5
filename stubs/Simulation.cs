// Stand-in for the Artemis host: the simulation's data objects, units and settings.
using System;
using System.Collections.Generic;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Coupling.Contacts;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;

namespace Melmedex.Artemis.Simulation.Contracts.Data.Core.Units
{
    public enum SIUnitType { Length, Angle }

    public enum QuantityName { Length }

    public class Unit
    {
    }

    public class SIUnit : Unit
    {
        public SIUnitType Type { get; set; }
    }

    public class UnitSystem
    {
        public Unit GetExpectedUnit(QuantityName quantity) => new SIUnit { Type = Enum.Parse<SIUnitType>(quantity.ToString()) };
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values
{
    public class ValueAndUnit
    {
        public double Value { get; set; }
        public Unit Unit { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Enums
{
    public enum SolutionFidelity { A, B, C, D, E }

    public enum Behavior { Generate }

    public enum MidsideNodeSettings { Maintain }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Simulation
{
    /// <summary>A data object of the simulation, placed on a location.</summary>
    public class DefinitionDto
    {
        public Location Location { get; set; }
    }

    public class ObjectState
    {
        public DefinitionDto BaseDefinition { get; init; }
        public Type DtoType => BaseDefinition.GetType();
    }

    public class PhysicsRegionState : ObjectState
    {
        public Dictionary<Guid, ObjectState> PhysicsConditions { get; } = new();
    }

    public class SimulationState
    {
        public Guid SimulationId { get; init; } = Guid.NewGuid();
        public Dictionary<Guid, PhysicsRegionState> PhysicsRegions { get; } = new();
        public Dictionary<Guid, ObjectState> AuxiliaryDefinitions { get; } = new();
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Settings
{
    public class MeshWorkspace
    {
        public SolutionFidelity Fidelity { get; init; }
        public AimGlobalFidelitySettingDto GlobalFidelity { get; init; }
        public Dictionary<Guid, ObjectState> Definitions { get; } = new();
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh
{
    public class MeshingControlDto : DefinitionDto
    {
        public Guid ObjectId { get; set; }
    }

    public class FidelityRefinement : MeshingControlDto
    {
        public Behavior SizingBehavior { get; set; }
        public FidelityRefinementSizingFunction SizingFunction { get; set; }
        public ValueAndUnit Detail { get; set; }
    }

    public class FidelityRefinementSizingFunction
    {
        public LocalSizeFunction SizeFunctionMethod { get; set; }

        public abstract class LocalSizeFunction
        {
            public class ProgramControlled : LocalSizeFunction
            {
            }
        }
    }

    public class ElementRefinement : MeshingControlDto
    {
        public MidsideNodeSettings MidsideNodes { get; set; }
        public ElementRefinementShapeDefinition Shape { get; set; }
    }

    public abstract class ElementRefinementShapeDefinition
    {
        public class Automatic : ElementRefinementShapeDefinition
        {
        }
    }

    public class GlobalModelingOptions
    {
        public MidsideNodeSettings MidsideNodes { get; set; }
    }

    public class AimGlobalFidelitySettingDto
    {
        public SizeFunction SizeFunctionMethod { get; set; }

        public abstract class SizeFunction
        {
            public class UserDefined : SizeFunction
            {
                public bool AutomaticPhysicsMeshing { get; set; } = true;
                public ValueAndUnit MaximumFaceSize { get; set; }
                public ValueAndUnit MaximumSize { get; set; }
                public ValueAndUnit MinimumSize { get; set; }
                public double GrowthRate { get; set; }
                public CurvatureFunction Curvature { get; set; }

                public class CurvatureFunction
                {
                    public ValueAndUnit CurvatureNormalAngle { get; set; }
                }
            }
        }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Coupling.Contacts
{
    public enum ContactBehaviorType { Bonded, NoSeparation, Frictionless, Rough, Frictional }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Coupling
{
    public class ContactBehavior : DefinitionDto
    {
        public ContactBehaviorType Type { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Coupling
{
    public class Contact : DefinitionDto
    {
        public Location Location2 { get; set; }
        public Guid ContactBehavior { get; set; }
    }

    public class BoltConnection : DefinitionDto
    {
        public Location HeadPeriphery { get; set; }
        public Location TailPeriphery { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Structural
{
    public class StructuralPhysicsRegion : DefinitionDto
    {
    }

    public class StructuralSimulationOptions
    {
    }
}
