// Stand-in for the Artemis host: locations, geometry views and bounding boxes.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using Melmedex.Artemis.Geometry.Data.Contracts.Data;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;

namespace Melmedex.Artemis.Contracts.Data.Locations
{
    /// <summary>Refers to topology entities by their ids.</summary>
    public class Location
    {
        public List<int> Ids { get; set; } = new();
    }
}

namespace Melmedex.Artemis.Geometry.Data.Contracts.Data
{
    public enum WireStructureBehavior { Beam, Wire }
}

namespace Melmedex.Artemis.Geometry.Data.Contracts.Components
{
    public record Vector3D(double X, double Y, double Z)
    {
        public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    public record BoundingBox(Vector3D Min, Vector3D Max)
    {
        public Vector3D Extents => new(Max.X - Min.X, Max.Y - Min.Y, Max.Z - Min.Z);

        public static BoundingBox Merge(IEnumerable<BoundingBox> boxes) => boxes.Aggregate((a, b) => new BoundingBox(
            new Vector3D(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
            new Vector3D(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z))));
    }
}

namespace Melmedex.Artemis.Geometry.Data.Contracts.Views
{
    public interface ITopologyView
    {
        int Id { get; }

        /// <summary>A view that lies on bodies: face, edge, vertex.</summary>
        public interface WithBodies : ITopologyView
        {
            IReadOnlyList<IBodyView> Bodies { get; }
        }
    }

    public interface IPartView : ITopologyView
    {
        UnitSystem UnitSystem { get; }
        BoundingBox BoundingBox { get; }
    }

    public interface IBodyView : ITopologyView
    {
        IPartView Part { get; }
    }

    public interface IShellBodyView : IBodyView
    {
    }

    public interface IWireStructureBodyView : IBodyView
    {
        WireStructureBehavior Behavior { get; }
        IEnumerable<IEdgeView> Edges { get; }
    }

    public interface IFaceView : ITopologyView.WithBodies
    {
    }

    public interface IEdgeView : ITopologyView.WithBodies
    {
        double Length { get; }
    }

    public class PartView : IPartView
    {
        public int Id { get; init; }
        public UnitSystem UnitSystem { get; init; } = new();
        public BoundingBox BoundingBox { get; init; }
        public List<IBodyView> Bodies { get; } = new();
    }

    public class BodyView : IBodyView
    {
        public int Id { get; init; }
        public IPartView Part { get; init; }
        public bool Sweepable { get; init; }
    }

    public class ShellBodyView : BodyView, IShellBodyView
    {
    }

    public class WireBodyView : BodyView, IWireStructureBodyView
    {
        public WireStructureBehavior Behavior { get; init; }
        public IEnumerable<IEdgeView> Edges { get; init; }
    }

    public class FaceView : IFaceView
    {
        public int Id { get; init; }
        public IReadOnlyList<IBodyView> Bodies { get; init; }
        public double Area { get; init; }
    }

    public class EdgeView : IEdgeView
    {
        public int Id { get; init; }
        public IReadOnlyList<IBodyView> Bodies { get; init; }
        public double Length { get; init; }
    }

    /// <summary>The geometry of a simulation: every part, body, face and edge it holds.</summary>
    public class GeometryView(params ITopologyView[] views)
    {
        public HashSet<ITopologyView> GetTopologyLocationView(Location location, Location scope) =>
            views.Where(v => location.Ids.Contains(v.Id)).ToHashSet();

        public IEnumerable<IBodyView> GetAllBodies() => views.OfType<IBodyView>();
    }

    public static class TopologyViewExtensions
    {
        public static Location ToDto(this IEnumerable<ITopologyView> views) => new() { Ids = views.Select(v => v.Id).ToList() };

        public static IEnumerable<ITopologyView> DecomposeReferencedObjectScopes(this IEnumerable<ITopologyView> views) =>
            views.SelectMany<ITopologyView, ITopologyView>(v => v is PartView part ? part.Bodies : [v]);

        /// <summary>Drops the views held by <paramref name="other" /> or lying on a body it holds; the same set when none is dropped.</summary>
        public static HashSet<ITopologyView> ExceptWithin(this HashSet<ITopologyView> views, HashSet<ITopologyView> other)
        {
            var rest = views.Where(v => !other.Contains(v) && !(v is ITopologyView.WithBodies w && w.Bodies.Any(other.Contains))).ToHashSet();
            return rest.Count == views.Count ? views : rest;
        }
    }
}
