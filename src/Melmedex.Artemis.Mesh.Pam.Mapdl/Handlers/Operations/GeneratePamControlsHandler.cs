/*
 * Generates physics-aware mesh controls for structural simulations in two passes, and whether the
 * context already holds a latest mesh decides which pass runs. The first pass gathers structural
 * bodies and merges their bounding boxes into a diagonal. From that diagonal it derives global
 * sizing settings and, for sweepable bodies, body sizing and element refinement controls. The
 * second pass keeps the previous step's controls and adds face or edge sizing refinements for
 * contacts, bolt connections and wire bodies, with sizes measured from the current mesh. New
 * refinements with nearly equal sizes are merged by location, and locations already sized by
 * refinements in the mesh workspace are subtracted from generated ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Artemis.Common.Util;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.State.Operations.Intermediate;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Hydra.Util;
using Melmedex.Artemis.Mesh.Pam.Contracts.Contexts;
using Melmedex.Artemis.Mesh.Pam.Contracts.Handlers.Operations;
using Melmedex.Artemis.Mesh.Pam.Contracts.Handlers.Operations.PamOperationHandlers;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Coupling;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Coupling.Contacts;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Coupling;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Structural;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Microsoft.Extensions.Logging;

namespace Melmedex.Artemis.Mesh.Pam.Mapdl.Handlers.Operations;

/// <summary>A concrete implementation of the <see cref="GeneratePamControls" /> operation handler.</summary>
[Melmedex.Artemis.Module.Contracts.Attributes.OperationScope.RequirePhysics(typeof(StructuralSimulationOptions))]
public class GeneratePamControlsHandler : GeneratePamMeshControls
{
    /// <summary>
    /// Determine the mesh backing required for this operator
    /// Note: Will clear any selected options when set.
    /// </summary>
    /// <value>The required backing</value>
    public override string RequiredMeshBacking => "Hydra";

    /// <inheritdoc />
    public override ArtemisPamOperations.GeneratePamControls Execute(GeneratePhysicsAwareMeshControlsOperation operation,
        PhysicsAwareMeshingContext context) => new MapdlGeneratePamControlsOperation(operation, context);

    /// <inheritdoc />
    public class MapdlGeneratePamControlsOperation : ArtemisPamOperations.GeneratePamControls
    {
        /// <summary>
        /// Fraction of the average wire-edge length used as the edge sizing for wire bodies, keyed
        /// by fidelity A to E; e.g. fidelity C with an average edge length of 80 gives 80 * 1/8 =
        /// 10.
        /// </summary>
        private static readonly Dictionary<SolutionFidelity, double> BeamSizingRatios =
            new()
            {
                { SolutionFidelity.A, 1d / 4 },
                { SolutionFidelity.B, 1d / 6 },
                { SolutionFidelity.C, 1d / 8 },
                { SolutionFidelity.D, 1d / 10 },
                { SolutionFidelity.E, 1d / 12 }
            };

        /// <inheritdoc />
        public MapdlGeneratePamControlsOperation(GeneratePhysicsAwareMeshControlsOperation operation,
            PhysicsAwareMeshingContext context)
            : base(operation, context)
        { }

        /// <inheritdoc />
        public override Task<GeneratePhysicsAwareMeshControlsOperationOutput> StartOperation(IOperationRuntime runtime)
        {
            // The Artemis architecture for the PAM API has no concept of step 1 vs step 2. We recognize this by using the LatestMesh as a signal. Artemis should provide us the baseline mesh whenever step 2 is called
            if (Context.LatestMesh == null)
            {
                // No mesh exists yet, so this is the first pass: controls come from geometry
                // alone.
                var initialControlStep = InitialMeshControlGeneration();
                var result = new GeneratePhysicsAwareMeshControlsOperationOutput
                    { SimulationSnapshotId = Context.Simulation.SimulationId, Step = initialControlStep };
                return Task.FromResult(result);
            }

            // If the latest step already carries an element refinement (the first pass emits one
            // only when sweepable bodies exist), the previous controls and settings are returned
            // unchanged and both sizing and meshing are marked accepted, so no mesh-based
            // refinements are added.
            if (Context.LatestStep.GeneratedControls.OfType<ElementRefinement>().Any())
            {
                var result = new GeneratePhysicsAwareMeshControlsOperationOutput
                {
                    SimulationSnapshotId = Context.Simulation.SimulationId,
                    Step = new PhysicsAwareMeshingStep
                    {
                        GeneratedControlIntent = GeneratedMeshControlIntent.BothSizingAndMeshingAccepted,
                        GeneratedControls = Context.LatestStep.GeneratedControls.ToList(),
                        GlobalSettings = Context.LatestStep.GlobalSettings,
                        ModelingOptions = Context.LatestStep.ModelingOptions
                    }
                };

                return Task.FromResult(result);
            }

            // The returned step holds every existing control followed by any newly generated
            // sizing refinements, which makes the count comparison below meaningful.
            var sizingControlStep = SizingControlStep(Context.LatestStep.GeneratedControls, Context.LatestMesh);

            // If the step contains no physics conditions that would require meshing controls, accept both the sizing and meshing
            if (sizingControlStep.GeneratedControls.Count == Context.LatestStep.GeneratedControls.Count)
            {
                // Equal counts can only happen when no new refinement was generated, because the
                // generated list starts as a full copy of the existing controls.
                sizingControlStep.GeneratedControlIntent = GeneratedMeshControlIntent.BothSizingAndMeshingAccepted;
            }

            // Every result is completed synchronously and wrapped with Task.FromResult; the
            // snapshot id is always copied from the current simulation.
            var output = new GeneratePhysicsAwareMeshControlsOperationOutput
                { SimulationSnapshotId = Context.Simulation.SimulationId, Step = sizingControlStep };
            return Task.FromResult(output);
        }

        /// <summary>
        /// Builds the first-pass step. In order, it collects structural bodies, computes the
        /// overall diagonal, may return early, and then emits up to two controls for sweepable
        /// bodies that are not already covered by workspace refinements.
        /// </summary>
        private PhysicsAwareMeshingStep InitialMeshControlGeneration()
        {
            var generatedControls = new List<MeshingControlDto>();

            //Get and store min\max of all structural parts
            var boundingBoxList = new List<BoundingBox>();
            // A set, so a part reached through several regions or bodies is passed to the
            // sweepable-body search only once; bounding boxes are still added per body, and
            // repeats do not change the merged box.
            var allPartViews = new HashSet<IPartView>();
            // The length unit comes from the first structural body found; later bodies do not
            // change it.
            Unit unit = null;

            foreach (var physicsRegion in Context.Simulation.PhysicsRegions.Values)
            {
                // Regions of any other physics type contribute neither bodies nor bounding boxes.
                if (physicsRegion.BaseDefinition is not StructuralPhysicsRegion) continue;

                var location = physicsRegion.BaseDefinition.Location;
                var topLevelTopologyViews =
                    Context.Geometry.GetTopologyLocationView(location, Context.FullLocationScope);
                var body = topLevelTopologyViews.DecomposeReferencedObjectScopes().OfType<IBodyView>();

                foreach (var b in body)
                {
                    unit ??= b.Part.UnitSystem.GetExpectedUnit(QuantityName.Length);
                    allPartViews.Add(b.Part);
                    boundingBoxList.Add(b.Part.BoundingBox);
                }
            }

            // Unlike the second pass, this checks every body in the geometry, including
            // non-structural ones, and counts only shell bodies as thin.
            var hasThinParts = Context.Geometry.GetAllBodies().OfType<IShellBodyView>().Any();

            // Falls back to an SI length unit when no structural body supplied one.
            unit ??= new SIUnit { Type = SIUnitType.Length };
            // Length of the merged box's extents vector; e.g. extents (0.3, 0.4, 1.2) give a
            // diagonal of 1.3.
            var diagonal = BoundingBox.Merge(boundingBoxList).Extents.Magnitude;

            // Early out: If Engineering Insight == None --> do not generate mesh controls and call it done.
            var sizeFunctionMethod =
                Context.MeshWorkspace?.GlobalFidelity?.SizeFunctionMethod as AimGlobalFidelitySettingDto.SizeFunction
                    .UserDefined;

            // Matches only a UserDefined size function with automatic physics meshing turned off;
            // a missing workspace, missing fidelity or any other method falls through to control
            // generation.
            if (sizeFunctionMethod is { AutomaticPhysicsMeshing: false })
            {
                return new PhysicsAwareMeshingStep
                {
                    GeneratedControlIntent = GeneratedMeshControlIntent.MeshingAccepted,
                    GeneratedControls = generatedControls,
                    GlobalSettings = GetGlobalFidelitySettings(hasThinParts, unit, diagonal),
                    ModelingOptions = GetModelingOptions()
                };
            }


            // Only bodies on the collected structural parts are searched.
            var bodies = HydraUtil.FindSweepableBodiesOnParts(Context.Geometry, allPartViews);

            // Without sweepable bodies there is nothing to refine, so an empty control list is
            // returned with sizing accepted and the global settings still filled in.
            if (bodies.Count == 0)
            {
                return new PhysicsAwareMeshingStep
                {
                    GeneratedControlIntent = GeneratedMeshControlIntent.SizingAccepted,
                    GeneratedControls = generatedControls,
                    ModelingOptions = GetModelingOptions(),
                    GlobalSettings = GetGlobalFidelitySettings(hasThinParts, unit, diagonal)
                };
            }

            // e.g. a diagonal of 1.2 at fidelity A (divisor 24) gives an element size of 0.05.
            var diagonalDivisor = GetDiagonalDivisor(Context.MeshWorkspace.Fidelity);
            var elementSize = diagonal / diagonalDivisor;

            // Two separate sets, because face sizing is pruned by existing fidelity refinements
            // while element refinement is pruned by existing element refinements.
            var sizesForFace = new HashSet<ITopologyView>(bodies);
            var sizesForEdge = new HashSet<ITopologyView>(bodies);

            // Remove adjusted sizings
            foreach (var x in Context.MeshWorkspace.Definitions.Values.Select(x => x.BaseDefinition))
                if (x is FidelityRefinement)
                    sizesForFace.ExceptWith(Context.Geometry.GetTopologyLocationView(x.Location, Context.FullLocationScope));
                else if (x is ElementRefinement)
                    sizesForEdge.ExceptWith(Context.Geometry.GetTopologyLocationView(x.Location, Context.FullLocationScope));

            // Body sizing is generated only when no shell bodies exist and some sweepable body is
            // still unsized.
            if (!hasThinParts && sizesForFace.Count > 0)
            {
                generatedControls.Add(new FidelityRefinement
                {
                    Location = sizesForFace.ToDto(),
                    SizingBehavior = Behavior.Generate,
                    SizingFunction = new FidelityRefinementSizingFunction
                    {
                        SizeFunctionMethod =
                            new FidelityRefinementSizingFunction.LocalSizeFunction.ProgramControlled()
                    },
                    ObjectId = Guid.NewGuid(),
                    Detail = new ValueAndUnit { Value = elementSize, Unit = unit }
                });
            }

            if (sizesForEdge.Count > 0)
            {
                // Element refinement keeps midside nodes and uses an automatic shape on bodies
                // without an existing element refinement.
                generatedControls.Add(new ElementRefinement
                {
                    Location = sizesForEdge.ToDto(),
                    MidsideNodes = MidsideNodeSettings.Maintain,
                    Shape = new ElementRefinementShapeDefinition.Automatic(),
                    ObjectId = Guid.NewGuid()
                });
            }

            // Intent is SizingAccepted here, which still leaves the mesh-based pass to run.
            return new PhysicsAwareMeshingStep
            {
                GeneratedControlIntent = GeneratedMeshControlIntent.SizingAccepted,
                GeneratedControls = generatedControls,
                ModelingOptions = GetModelingOptions(),
                GlobalSettings = GetGlobalFidelitySettings(hasThinParts, unit, diagonal)
            };
        }

        /// <summary>
        /// Builds the second-pass step. It sorts structural physics conditions into qualifying
        /// contacts and bolt connections, then derives sizing refinements from the existing mesh
        /// for each contact pair, bolt periphery pair and wire body. Generated refinements are then
        /// trimmed against workspace refinements and appended after the existing controls.
        /// </summary>
        private PhysicsAwareMeshingStep SizingControlStep(ICollection<MeshingControlDto> existingControls,
            IMeshView mesh)
        {
            //Create empty object lists.
            var frictionalContacts = new List<Contact>();
            // Bolt connections are not filtered by any behavior, unlike contacts.
            var boltConnections = new List<BoltConnection>();
            var boundingBoxList = new List<BoundingBox>();
            var scopedBodyViews = new List<IBodyView>();
            Unit unit = null;

            bool hasThinParts = false;

            foreach (var physicsRegion in Context.Simulation.PhysicsRegions.Values)
            {
                if (physicsRegion.BaseDefinition is not StructuralPhysicsRegion) continue;

                
                foreach (var physicsCondition in physicsRegion.PhysicsConditions.Values)
                {
                    // Separate contacts from other physics conditions
                    if (physicsCondition.BaseDefinition is Contact contact)
                    {
                        // The contact's behavior is looked up in the simulation's auxiliary
                        // definitions; if it is missing or not a ContactBehavior, the contact is
                        // logged and left out.
                        if (Context.Simulation.AuxiliaryDefinitions.TryGetValue(contact.ContactBehavior, out var contactProperties) &&
                            contactProperties.BaseDefinition is ContactBehavior contactBehavior)
                        {
                            // Only frictional, frictionless and rough behaviors get sizing;
                            // continue moves straight to the next physics condition, skipping the
                            // contact.
                            if (contactBehavior.Type
                                is not (ContactBehaviorType.Frictional or ContactBehaviorType.Frictionless or
                                ContactBehaviorType.Rough))
                            {
                                continue;
                            }

                            frictionalContacts.Add(contact);
                        }
                        else
                        {
                            Context.Logger.LogError($"Could not find contact behavior with id {contact.ContactBehavior}");
                        }
                    }
                    else
                    {
                        // Separate connections from other physics conditions
                        if (physicsCondition.BaseDefinition is BoltConnection boltConnection)
                        {
                            boltConnections.Add(boltConnection);
                        }
                    }

                }

                //Determine the diagonal of the bounding box that encompasses all structural parts
                var location = physicsRegion.BaseDefinition.Location;
                var views =
                    Context.Geometry.GetTopologyLocationView(location, Context.FullLocationScope);
                var body = views.DecomposeReferencedObjectScopes().OfType<IBodyView>();

                foreach (var b in body)
                {
                    unit ??= b.Part.UnitSystem.GetExpectedUnit(QuantityName.Length);
                    // hasThinParts is only set to true if a body is a shell or wire body (in the case of a beam structure) within a structural region
                    hasThinParts |= b is IShellBodyView or IWireStructureBodyView;
                    // The bounding boxes feed the diagonal used for the global settings of this
                    // step.
                    boundingBoxList.Add(b.Part.BoundingBox);
                    // Scoped bodies are kept so wire bodies can be picked out after all regions
                    // have been read.
                    scopedBodyViews.Add(b);
                }
            }

            // Same SI length fallback as the first pass when no structural body exists.
            unit ??= new SIUnit { Type = SIUnitType.Length };
            var existingMeshControls = new List<MeshingControlDto>();
            // Existing controls are copied first so they survive into the returned step unchanged.
            existingMeshControls.AddRange(existingControls);

            // Create Edge controls for contacts
            var smartList = new List<FidelityRefinement>();
            foreach (var item in frictionalContacts)
            {
                // Each side pair shares one accumulating list, so similar sizes from different
                // contacts can merge into a single refinement.
                CreateMeshControlForConnection(item.Location, item.Location2, unit, mesh, ref smartList);
            }

            foreach (var connection in boltConnections)
            {
                // For bolts, the head and tail peripheries play the role of the two contact sides.
                CreateMeshControlForConnection(connection.HeadPeriphery, connection.TailPeriphery, unit, mesh, ref smartList);
            }

            //Hardline fix
            var totalLength = 0.0;
            var amountOfEdges = 0;
            var list = new List<IEdgeView>();
            // Only wire bodies with Wire behavior are considered; other wire structure behaviors
            // are ignored.
            foreach (var body in scopedBodyViews.OfType<IWireStructureBodyView>().Where(b =>
                         b.Behavior == Melmedex.Artemis.Geometry.Data.Contracts.Data.WireStructureBehavior.Wire))
            {
                foreach (var edgeView in body.Edges)
                {
                    amountOfEdges += 1;
                    totalLength += edgeView.Length;
                    list.Add(edgeView);
                }
            }

            if (list.Any())
            {
                // e.g. edges of length 2, 4 and 6 average 4; at fidelity A the ratio 1/4 gives a
                // sizing of 1.0 on all of those edges.
                var averageLength = totalLength / amountOfEdges;
                // The workspace is assumed present here; it is dereferenced with the
                // null-forgiving operator.
                var sizingRatio = BeamSizingRatios[Context.MeshWorkspace!.Fidelity];

                CompareAndAddToCollection(smartList, new FidelityRefinement
                {
                    Location = list.ToDto(),
                    Detail = new ValueAndUnit { Value = averageLength * sizingRatio, Unit = unit },
                });
            }

            // Make sure we never delete user input sizing controls. Filter out sizing controls that conflict with generated sizing controls
            foreach (var feature in Context.MeshWorkspace!.Definitions.Values
                         .Where(x => x.DtoType == typeof(FidelityRefinement)).Select(x => x.BaseDefinition))
            {
                // Each workspace fidelity refinement's location is resolved once and subtracted
                // from every generated refinement.
                var location = Context.Geometry.GetTopologyLocationView(feature.Location, Context.FullLocationScope);
                // Iterates over a snapshot so the list can be edited inside the loop; a re-added
                // control is not visited again for the same workspace refinement.
                foreach (var smartElement in smartList.ToList())
                {
                    var smartElementLocation =
                        Context.Geometry.GetTopologyLocationView(smartElement.Location, Context.FullLocationScope);
                    // Leaves only the generated targets that the workspace refinement does not
                    // cover.
                    var smartLocationAfterRemoval = smartElementLocation.ExceptWithin(location);

                    // If smartElement no longer present in location set, remove from list
                    if (!smartLocationAfterRemoval.Any())
                    {
                        // A refinement whose targets are all covered by a workspace refinement is
                        // dropped entirely.
                        smartList.Remove(smartElement);
                    }
                    // If Sizing Location changes from original, remove and put in new control
                    else if (!ReferenceEquals(smartLocationAfterRemoval, smartElementLocation))
                    {
                        // A different instance is treated as a changed location; the control is
                        // moved to the end of the list with its reduced location.
                        smartList.Remove(smartElement);
                        smartElement.Location = smartLocationAfterRemoval.ToDto();
                        smartList.Add(smartElement);
                    }
                }
            }

            // Generated refinements come after every existing control in the output.
            existingMeshControls.AddRange(smartList);

            // MeshingAccepted marks this as the mesh-based pass, and the global settings use this
            // pass's structural-only thin-part check.
            return new PhysicsAwareMeshingStep
            {
                GeneratedControlIntent = GeneratedMeshControlIntent.MeshingAccepted,
                GeneratedControls = existingMeshControls,
                GlobalSettings = GetGlobalFidelitySettings(hasThinParts, unit,
                    BoundingBox.Merge(boundingBoxList).Extents.Magnitude),
                ModelingOptions = GetModelingOptions()
            };
        }

        /// <summary>
        /// Derives a sizing for each side of a connection from the current mesh. The side's total
        /// face area, or edge length when it has no faces, is divided by its element count, and for
        /// faces the result is square-rooted. Each side also gets a limit: its measure divided by
        /// 4, square-rooted for faces. The finer side's limit caps the coarser side's size, and the
        /// resulting refinements exclude targets that workspace refinements already size.
        /// </summary>
        private void CreateMeshControlForConnection(Location locationDto1, Location locationDto2, Unit unit, IMeshView mesh,
            ref List<FidelityRefinement> smartList)
        {
            var pinchedFeature1 = Context.Geometry.GetTopologyLocationView(locationDto1,
                Context.FullLocationScope);

            var topologyList1 = pinchedFeature1.OfType<IFaceView>().ToList();
            var edgeList1 = pinchedFeature1.OfType<IEdgeView>().ToList();

            // Dimension 2 when any face is present, 1 when only edges are, 0 when neither is;
            // faces win over edges.
            var topoDimensions1 = topologyList1.Count > 0 ? 2
                : edgeList1.Count > 0 ? 1 : 0;

            double sizeFeature1 = 0;
            double minSize1 = 0;

            if (topoDimensions1 > 0)
            {
                double areaOrLengthTopology1 = topologyList1.Count > 0 ? GetAreaFaces(mesh, topologyList1) : GetLengthEdges(mesh, edgeList1);
                var elementsOnLocation1 = GetNumberOfElementsOnLocation(mesh, pinchedFeature1);

                // e.g. a face area of 100 over 25 elements gives 4, square-rooted to 2; the limit
                // is sqrt(100 / 4) = 5.
                sizeFeature1 = areaOrLengthTopology1 / elementsOnLocation1;
                sizeFeature1 = topoDimensions1 switch
                {
                    1 => sizeFeature1,
                    _ => Math.Sqrt(sizeFeature1)
                };

                minSize1 = areaOrLengthTopology1 / 4;
                minSize1 = topoDimensions1 switch
                {
                    1 => minSize1,
                    _ => Math.Sqrt(minSize1)
                };
            }

            // The second side is measured exactly like the first.
            var pinchedFeature2 = Context.Geometry.GetTopologyLocationView(locationDto2,
                Context.FullLocationScope);

            var topologyList2 = pinchedFeature2.OfType<IFaceView>().ToList();
            var edgeList2 = pinchedFeature2.OfType<IEdgeView>().ToList();

            var topoDimensions2 = topologyList2.Count > 0 ? 2
                : edgeList2.Count > 0 ? 1 : 0;

            double sizeFeature2 = 0;
            double minSize2 = 0;

            if (topoDimensions2 > 0)
            {
                double areaOrLengthTopology2 = topologyList2.Count > 0 ? GetAreaFaces(mesh, topologyList2) : GetLengthEdges(mesh, edgeList2);
                var elementsOnLocation2 = GetNumberOfElementsOnLocation(mesh, pinchedFeature2);

                sizeFeature2 = areaOrLengthTopology2 / elementsOnLocation2;
                sizeFeature2 = topoDimensions2 switch
                {
                    1 => sizeFeature2,
                    _ => Math.Sqrt(sizeFeature2)
                };

                minSize2 = areaOrLengthTopology2 / 4;
                minSize2 = topoDimensions2 switch
                {
                    1 => minSize2,
                    _ => Math.Sqrt(minSize2)
                };
            }

            // If one side has no faces or edges, only the other side is sized, using its own
            // uncapped value, and nothing is trimmed against workspace refinements.
            if (topoDimensions2 == 0)
            {
                CompareAndAddToCollection(smartList, new FidelityRefinement
                {
                    Location = locationDto1,
                    Detail = new ValueAndUnit { Value = sizeFeature1, Unit = unit },
                });
                return;
            }

            if (topoDimensions1 == 0)
            {
                CompareAndAddToCollection(smartList, new FidelityRefinement
                {
                    Location = locationDto2,
                    Detail = new ValueAndUnit { Value = sizeFeature2, Unit = unit },
                });
                return;
            }

            // The coarser side is capped by the finer side's limit; e.g. sizes 2 and 6 with a
            // first-side limit of 5 change the second side's size to 5.
            if (sizeFeature1 < sizeFeature2)
            {
                sizeFeature2 = sizeFeature2 > minSize1 ? minSize1 : sizeFeature2;
            }
            else
            {
                sizeFeature1 = sizeFeature1 > minSize2 ? minSize2 : sizeFeature1;
            }

            // Views are resolved again so the subtraction below works on fresh sets rather than
            // the ones used for measuring.
            var topologyViews1 =
                Context.Geometry.GetTopologyLocationView(locationDto1, Context.FullLocationScope);
            var topologyViews2 =
                Context.Geometry.GetTopologyLocationView(locationDto2, Context.FullLocationScope);

            foreach (var existingMeshControl in Context.MeshWorkspace.Definitions.Values
                         .Select(x => x.BaseDefinition).OfType<FidelityRefinement>())
            {
                var pinchedFeature =
                    Context.Geometry.GetTopologyLocationView(existingMeshControl.Location, Context.FullLocationScope);

                // Remove all existing sizing targets from Artemis on our contacted mapping. We do not want conflicting sizing controls on targets. Local sizing overrides part sizing.
                topologyViews1.ExceptWith(pinchedFeature);
                topologyViews2.ExceptWith(pinchedFeature);
            }

            // Place the same sizing refinement onto the rest of the targets
            if (topologyViews1.Count > 0)
            {
                // Each side keeps its own size, so two sides with different sizes produce two
                // refinements unless they merge with similar ones.
                CompareAndAddToCollection(smartList, new FidelityRefinement
                {
                    Location = topologyViews1.ToDto(),
                    Detail = new ValueAndUnit { Value = sizeFeature1, Unit = unit },
                });
            }

            if (topologyViews2.Count > 0)
            {
                CompareAndAddToCollection(smartList, new FidelityRefinement
                {
                    Location = topologyViews2.ToDto(),
                    Detail = new ValueAndUnit { Value = sizeFeature2, Unit = unit },
                });
            }
        }

        /// <summary>
        /// Adds a refinement, or merges it into the existing one with the closest similar size.
        /// Similarity uses |a - b| / (1 + min(a, b)) &lt; 0.00005; e.g. 0.01 and 0.0100004 give
        /// about 4e-7 and merge. On merge the new control's value is dropped and its targets are
        /// unioned into the existing control's location.
        /// </summary>
        private void CompareAndAddToCollection(List<FidelityRefinement> list, FidelityRefinement newControl)
        {
            (FidelityRefinement? refinement, double difference) isSimilar = (null, double.MaxValue);
            foreach (var existingControl in list)
            {
                var difference = Math.Abs(newControl.Detail.Value - existingControl.Detail.Value) /
                                 (1 + Math.Min(newControl.Detail.Value, existingControl.Detail.Value));

                if (difference < 0.00005 && difference < isSimilar.difference)
                {
                    isSimilar = (existingControl, difference);
                }
            }

            // With no similar control, or one without a location, the new control is appended.
            if (isSimilar.refinement == null || isSimilar.refinement.Location == null)
            {
                list.Add(newControl);
                return;
            }

            var isSimilarLocation =
                Context.Geometry.GetTopologyLocationView(isSimilar.refinement.Location, Context.FullLocationScope);
            var newControlLocation =
                Context.Geometry.GetTopologyLocationView(newControl.Location, Context.FullLocationScope);

            // If either location cannot be resolved to a view, the new control is appended instead
            // of merged.
            if (isSimilarLocation == null || newControlLocation == null)
            {
                list.Add(newControl);
                return;
            }

            // The union is written back to the control already in the list, so no new entry is
            // added.
            isSimilarLocation.UnionWith(newControlLocation);

            isSimilar.refinement.Location = isSimilarLocation.ToDto();
        }

        /// <summary>
        /// Computes global sizing from the diagonal and workspace fidelity, using the Structural
        /// engineering intent when thin parts exist and None otherwise. Values pass through
        /// MathUtil.Truncate with 4 only in the thin-part case.
        /// </summary>
        private AimGlobalFidelitySettingDto GetGlobalFidelitySettings(bool hasThinParts, Unit unit, double diagonal)
        {
            var engineeringIntent = hasThinParts switch
            {
                true => MeshingDefaultsUtil.EngineeringIntent.Structural,
                false => MeshingDefaultsUtil.EngineeringIntent.None
            };

            // Calculate sizing functions used for global controls
            var maxFaceSize = MeshingDefaultsUtil.CalculateMaxFaceSize(engineeringIntent, diagonal, Context.MeshWorkspace.Fidelity);
            var maxSize = MeshingDefaultsUtil.CalculateMaxSize(engineeringIntent, diagonal, Context.MeshWorkspace.Fidelity);
            var minSize = MeshingDefaultsUtil.CalculateMinSize(engineeringIntent, diagonal, Context.MeshWorkspace.Fidelity);
            var growthRate = MeshingDefaultsUtil.CalculateGrowthRate(engineeringIntent);
            var curvatureNormalAngle = MeshingDefaultsUtil.CalculateCurvatureNormalAngle(engineeringIntent, Context.MeshWorkspace.Fidelity);

            // Not truncating any values without thin parts, which is not a valid use case for this calculation at this time
            var sizeFunction = new AimGlobalFidelitySettingDto.SizeFunction.UserDefined
            {
                MaximumFaceSize = new ValueAndUnit { Value = hasThinParts ? MathUtil.Truncate(maxFaceSize, 4) : maxFaceSize, Unit = unit },
                MaximumSize = new ValueAndUnit { Value = hasThinParts ? MathUtil.Truncate(maxSize, 4) : maxSize, Unit = unit },
                MinimumSize = new ValueAndUnit { Value = hasThinParts ? MathUtil.Truncate(minSize, 4) : minSize, Unit = unit },
                GrowthRate = hasThinParts ? MathUtil.Truncate(growthRate, 4) : growthRate,
                Curvature = new AimGlobalFidelitySettingDto.SizeFunction.UserDefined.CurvatureFunction
                {
                    CurvatureNormalAngle = new ValueAndUnit
                    {
                        Value = hasThinParts ? MathUtil.Truncate(curvatureNormalAngle, 4) : curvatureNormalAngle,
                        Unit = new SIUnit {Type = SIUnitType.Angle}
                    }
                }
            };
            return new AimGlobalFidelitySettingDto { SizeFunctionMethod = sizeFunction };
        }

        /// <summary>
        /// Counts mesh elements over a location. A body contributes all its elements; any other
        /// topology with owning bodies contributes the elements of its first owning body filtered
        /// to that topology. Views of neither kind add nothing.
        /// </summary>
        private ulong GetNumberOfElementsOnLocation(IMeshView mesh, IEnumerable<ITopologyView> location)
        {
            ulong amountOfElements = 0;
            foreach (var topologyView in location)
            {
                switch (topologyView)
                {
                    case IBodyView bodyView:
                        amountOfElements += (ulong)mesh.GetElements(bodyView, null).Count;
                        break;
                    case ITopologyView.WithBodies multiParent: // lump, vertex, etc
                        var firstBody = multiParent.Bodies.First();
                        amountOfElements += (ulong)mesh.GetElements(firstBody, topologyView).Count;
                        break;
                }
            }

            return amountOfElements;
        }

        /// <summary>
        /// Edge length is measured through the mesh view rather than taken from the geometry.
        /// </summary>
        private double GetLengthEdges(IMeshView mesh, IReadOnlyList<IEdgeView> edges)
        {
            double totalLength = 0;
            foreach (var edge in edges)
            {
                totalLength += mesh.GetEdgeLength(edge);
            }

            return totalLength;
        }

        /// <summary>
        /// Face area is likewise summed through the mesh view, matching the element counts used
        /// with it.
        /// </summary>
        private double GetAreaFaces(IMeshView mesh, IReadOnlyList<IFaceView> faces)
        {
            double totalArea = 0;
            foreach (var face in faces)
            {
                totalArea += mesh.GetFaceArea(face);
            }

            return totalArea;
        }

        private GlobalModelingOptions GetModelingOptions()
        {
            // Every step returned by this handler keeps midside nodes.
            return new GlobalModelingOptions
            {
                MidsideNodes = MidsideNodeSettings.Maintain
            };
        }


        /// <summary>
        /// Divides the diagonal into the first-pass body element size; any fidelity outside A to E
        /// uses 60, the same as C. For example, a diagonal of 1.2 at fidelity E gives 1.2 / 120 =
        /// 0.01.
        /// </summary>
        private double GetDiagonalDivisor(SolutionFidelity fidelity)
        {
            return fidelity switch
            {
                SolutionFidelity.A => 24.0,
                SolutionFidelity.B => 48.0,
                SolutionFidelity.C => 60.0,
                SolutionFidelity.D => 84.0,
                SolutionFidelity.E => 120.0,
                _ => 60
            };
        }

    }
}
