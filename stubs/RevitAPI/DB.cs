// Stand-in for Revit's API (Autodesk.Revit.DB): Revit, a CAD host, cannot run here. It holds only
// what src/GeometryConvert.cs uses, plus the constructors and setters the host example needs to
// build a model. Lengths are in feet, Revit's internal unit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
	public class XYZ
	{
		public XYZ(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public double X { get; }
		public double Y { get; }
		public double Z { get; }

		public static XYZ operator +(XYZ a, XYZ b)
		{
			return new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		}

		public static XYZ operator -(XYZ a, XYZ b)
		{
			return new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		}

		public static XYZ operator *(XYZ a, double k)
		{
			return new XYZ(a.X * k, a.Y * k, a.Z * k);
		}

		public static XYZ operator *(double k, XYZ a)
		{
			return a * k;
		}

		public static XYZ operator /(XYZ a, double k)
		{
			return new XYZ(a.X / k, a.Y / k, a.Z / k);
		}
	}

	public class ElementId
	{
		public ElementId(int id)
		{
			IntegerValue = id;
		}

		public int IntegerValue { get; }

		public static bool operator ==(ElementId a, ElementId b)
		{
			return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
		}

		public static bool operator !=(ElementId a, ElementId b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is ElementId other && other.IntegerValue == IntegerValue;
		}

		public override int GetHashCode()
		{
			return IntegerValue;
		}

		public override string ToString()
		{
			return IntegerValue.ToString();
		}
	}

	public enum BuiltInCategory
	{
		OST_Rooms = -2000160
	}

	public enum BuiltInParameter
	{
	}

	public class Category
	{
		public Category(ElementId id, string name)
		{
			Id = id;
			Name = name;
		}

		public ElementId Id { get; }
		public string Name { get; }
	}

	public class Element
	{
		public Document Document { get; set; }
		public ElementId Id { get; set; }
		public string Name { get; set; }
		public Category Category { get; set; }
		public ElementId LevelId { get; set; }
		public Location Location { get; set; }
		public BoundingBoxXYZ BoundingBox { get; set; }
		public GeometryElement Geometry { get; set; }
		public Dictionary<BuiltInParameter, Parameter> Parameters { get; } = new Dictionary<BuiltInParameter, Parameter>();

		/// <summary>
		/// The view argument is ignored and the one stored box is returned; Revit's get_BoundingBox
		/// can give a box that is specific to the view.
		/// </summary>
		public BoundingBoxXYZ get_BoundingBox(View view)
		{
			return BoundingBox;
		}

		public Parameter get_Parameter(BuiltInParameter parameterId)
		{
			Parameter parameter;
			return Parameters.TryGetValue(parameterId, out parameter) ? parameter : null;
		}

		/// <summary>
		/// The options are ignored and the stored geometry is returned as it is; in Revit, Options
		/// such as the detail level change what get_Geometry gives.
		/// </summary>
		public GeometryElement get_Geometry(Options options)
		{
			return Geometry;
		}
	}

	public class View : Element
	{
	}

	public class ProjectInfo : Element
	{
	}

	public class Level : Element
	{
	}

	public class ModelLine : Element
	{
	}

	public class FamilySymbol : Element
	{
	}

	public class FamilyInstance : Element
	{
		public FamilySymbol Symbol { get; set; }
		public Element Host { get; set; }
	}

	public class Wall : Element
	{
		public double Width { get; set; }

		/// <summary>
		/// The ids of the family instances (doors, windows) that this wall hosts.
		/// </summary>
		public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts)
		{
			// All four flags are ignored: every family instance whose Host is this wall is
			// returned, while Revit's FindInserts uses them to include or leave out openings,
			// shadows and embedded walls.
			return Document.Elements.OfType<FamilyInstance>().Where(e => e.Host == this).Select(e => e.Id).ToList();
		}
	}

	public class Parameter
	{
		private readonly double value;

		public Parameter(double value)
		{
			this.value = value;
		}

		/// <summary>
		/// Always true in this stub; Revit's HasValue is false for a parameter that holds no value.
		/// </summary>
		public bool HasValue
		{
			get { return true; }
		}

		public double AsDouble()
		{
			return value;
		}
	}

	public class Reference
	{
	}

	public class Options
	{
	}

	public class SpatialElementBoundaryOptions
	{
	}

	public class BoundingBoxXYZ
	{
		public XYZ Min { get; set; }
		public XYZ Max { get; set; }
	}

	public class Location
	{
	}

	public class LocationPoint : Location
	{
		public XYZ Point { get; set; }
	}

	public class LocationCurve : Location
	{
		public Curve Curve { get; set; }
	}

	public class IntersectionResult
	{
		public XYZ XYZPoint { get; set; }
	}

	public class GeometryObject
	{
	}

	/// <summary>
	/// A bounded straight line from end point 0 to end point 1.
	/// </summary>
	public class Curve : GeometryObject
	{
		private readonly XYZ[] ends;

		public Curve(XYZ end0, XYZ end1)
		{
			ends = new[] { end0, end1 };
		}

		public XYZ GetEndPoint(int index)
		{
			return ends[index];
		}

		/// <summary>
		/// The nearest point of the segment to point.
		/// </summary>
		public IntersectionResult Project(XYZ point)
		{
			XYZ d = ends[1] - ends[0];
			XYZ v = point - ends[0];
			double t = (v.X * d.X + v.Y * d.Y + v.Z * d.Z) / (d.X * d.X + d.Y * d.Y + d.Z * d.Z);
			return new IntersectionResult { XYZPoint = ends[0] + d * Math.Max(0.0, Math.Min(1.0, t)) };
		}

		/// <summary>
		/// The line moved by distance times (unit tangent x normal): with normal (0,0,1), a positive
		/// distance moves it to the right of its direction seen from above.
		/// </summary>
		public Curve CreateOffset(double distance, XYZ normal)
		{
			XYZ d = ends[1] - ends[0];
			XYZ cross = new XYZ(d.Y * normal.Z - d.Z * normal.Y, d.Z * normal.X - d.X * normal.Z, d.X * normal.Y - d.Y * normal.X);
			XYZ shift = cross * (distance / Math.Sqrt(cross.X * cross.X + cross.Y * cross.Y + cross.Z * cross.Z));
			return new Curve(ends[0] + shift, ends[1] + shift);
		}
	}

	public class Edge
	{
		private readonly Curve curve;

		public Edge(Curve curve)
		{
			this.curve = curve;
		}

		public Curve AsCurve()
		{
			return curve;
		}
	}

	public class Solid : GeometryObject
	{
		public Solid(IEnumerable<Edge> edges)
		{
			Edges = edges.ToList();
		}

		public IList<Edge> Edges { get; }
	}

	public class GeometryElement : IEnumerable<GeometryObject>
	{
		private readonly List<GeometryObject> objects;

		public GeometryElement(params GeometryObject[] objects)
		{
			this.objects = objects.ToList();
		}

		public IEnumerator<GeometryObject> GetEnumerator()
		{
			return objects.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class GeometryInstance : GeometryObject
	{
		private readonly GeometryElement geometry;

		public GeometryInstance(GeometryElement geometry)
		{
			this.geometry = geometry;
		}

		public GeometryElement GetInstanceGeometry()
		{
			return geometry;
		}
	}

	public class BoundarySegment
	{
		private readonly Curve curve;

		public BoundarySegment(ElementId elementId, Curve curve)
		{
			ElementId = elementId;
			this.curve = curve;
		}

		public ElementId ElementId { get; }

		public Curve GetCurve()
		{
			return curve;
		}
	}

	public class Document
	{
		public Document(string pathName)
		{
			PathName = pathName;
		}

		public string PathName { get; }
		public ProjectInfo ProjectInformation { get; } = new ProjectInfo();
		public List<Element> Elements { get; } = new List<Element>();

		public void Add(Element element)
		{
			element.Document = this;
			Elements.Add(element);
		}

		public Element GetElement(ElementId id)
		{
			return Elements.FirstOrDefault(e => e.Id == id);
		}
	}

	/// <summary>
	/// Narrows the document's elements with each filter in turn; enumerating it gives what is kept.
	/// </summary>
	public class FilteredElementCollector : IEnumerable<Element>
	{
		private IEnumerable<Element> elements;

		public FilteredElementCollector(Document document)
		{
			elements = document.Elements;
		}

		public FilteredElementCollector OfClass(Type type)
		{
			elements = elements.Where(type.IsInstanceOfType).ToList();
			return this;
		}

		public FilteredElementCollector OfCategory(BuiltInCategory category)
		{
			elements = elements.Where(e => e.Category != null && e.Category.Id.IntegerValue == (int)category).ToList();
			return this;
		}

		public IList<Element> ToElements()
		{
			return elements.ToList();
		}

		public IEnumerator<Element> GetEnumerator()
		{
			return elements.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}

namespace Autodesk.Revit.DB.Architecture
{
	public class Room : Element
	{
		public string Number { get; set; }
		public IList<IList<BoundarySegment>> Boundary { get; } = new List<IList<BoundarySegment>>();

		/// <summary>
		/// The options are ignored here; in Revit they choose which face of the bounding elements
		/// the boundary follows.
		/// </summary>
		public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
		{
			return Boundary;
		}
	}

	public class StairsLanding : Element
	{
	}

	public class StairsRun : Element
	{
	}
}
