// Does the host's part, as Revit would: reads a model file into the Revit stand-in's Document,
// finds the command through GeometryConvert.addin, and calls its Execute with that document.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace RevitHost
{
	public static class Program
	{
		[STAThread]
		public static int Main(string[] args)
		{
			// The model path is made absolute before reading, so relative paths resolve from the
			// current directory.
			Document document = ReadModel(Path.GetFullPath(args[0]));
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			XmlDocument manifest = new XmlDocument();
			manifest.Load(Path.Combine(folder, "GeometryConvert.addin"));
			// Only the first AddIn element whose Type attribute is Command is used; its Assembly
			// and FullClassName child elements name the file and class to load.
			XmlNode addIn = manifest.SelectSingleNode("/RevitAddIns/AddIn[@Type='Command']");
			Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, addIn["Assembly"].InnerText));
			// GetType with true throws if the class is absent, and Activator needs a public
			// parameterless constructor; the cast fails unless the class implements
			// IExternalCommand.
			IExternalCommand command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(addIn["FullClassName"].InnerText, true));
			ExternalCommandData commandData = new ExternalCommandData();
			// The command receives only the model through the active document.
			commandData.Application = new UIApplication { ActiveUIDocument = new UIDocument { Document = document } };
			string message = "";
			Result result = command.Execute(commandData, ref message, new ElementSet());
			Console.WriteLine(result);
			// Exit code is 0 for Succeeded and 1 for any other result.
			return result == Result.Succeeded ? 0 : 1;
		}

		/// <summary>
		/// Reads one element a line, lengths in feet:
		/// level id name elevation; wall id levelId x1 y1 x2 y2 width;
		/// room id levelId name number height, then its corners "x y boundingElementId", with "loop"
		/// before the corners of each inner boundary loop;
		/// door|window id levelId hostWallId name minx miny minz maxx maxy maxz [door type parameter].
		/// </summary>
		public static Document ReadModel(string path)
		{
			Document document = new Document(path);
			Dictionary<ElementId, double> elevations = new Dictionary<ElementId, double>();
			Room room = null;
			double roomHeight = 0.0;
			List<string[]> corners = new List<string[]>();
			// The appended "end" line is a keyword line that matches no case, so it flushes the
			// corners of a room that ends the file.
			foreach (string line in File.ReadAllLines(path).Concat(new[] { "end" }))
			{
				string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (f.Length == 0 || f[0].StartsWith("#"))
				{
					continue;
				}
				// Lines starting with a digit or minus are corner lines "x y boundingElementId";
				// they wait until the next keyword line.
				if (char.IsDigit(f[0][0]) || f[0][0] == '-')
				{
					corners.Add(f);
					continue;
				}
				// A keyword after a room's corners closes them into a loop; segment i runs from
				// corner i to corner (i+1) mod count, so three corners give 0→1, 1→2, 2→0, each
				// tagged with its start corner's id.
				if (room != null && corners.Count > 0)
				{
					double z = elevations[room.LevelId];
					List<BoundarySegment> loop = new List<BoundarySegment>();
					for (int i = 0; i < corners.Count; i++)
					{
						string[] next = corners[(i + 1) % corners.Count];
						loop.Add(new BoundarySegment(Id(corners[i][2]), new Curve(new XYZ(D(corners[i][0]), D(corners[i][1]), z), new XYZ(D(next[0]), D(next[1]), z))));
					}
					room.Boundary.Add(loop);
					// Only the first loop sets the box; with elevation 10 and height 8 it spans z
					// 10 to 18.
					room.BoundingBox = room.BoundingBox ?? new BoundingBoxXYZ
					{
						Min = new XYZ(corners.Min(c => D(c[0])), corners.Min(c => D(c[1])), z),
						Max = new XYZ(corners.Max(c => D(c[0])), corners.Max(c => D(c[1])), z + roomHeight)
					};
				}
				// Corners that follow a non-room element are discarded here.
				corners.Clear();
				// "loop" keeps the room open so the next corners form another loop of it.
				if (f[0] == "loop")
				{
					continue;
				}
				room = null;
				// The third field is the level id for every kind except level, whose third field
				// is its name.
				ElementId levelId = f.Length > 2 && f[0] != "level" ? Id(f[2]) : null;
				switch (f[0])
				{
					case "level":
						// Walls and rooms look up this elevation, so a level line must precede
						// elements on it.
						elevations[Id(f[1])] = D(f[3]);
						document.Add(new Level { Id = Id(f[1]), Name = f[2] });
						break;
					case "wall":
						double wallZ = elevations[levelId];
						LocationCurve location = new LocationCurve { Curve = new Curve(new XYZ(D(f[3]), D(f[4]), wallZ), new XYZ(D(f[5]), D(f[6]), wallZ)) };
						document.Add(new Wall { Id = Id(f[1]), LevelId = levelId, Name = "Wall", Category = new Category(new ElementId(-2000011), "Walls"), Location = location, Width = D(f[7]) });
						break;
					case "room":
						room = new Room { Id = Id(f[1]), LevelId = levelId, Name = f[3], Number = f[4], Category = new Category(new ElementId((int)BuiltInCategory.OST_Rooms), "Rooms") };
						roomHeight = D(f[5]);
						document.Add(room);
						break;
					case "door":
					case "window":
						XYZ min = new XYZ(D(f[5]), D(f[6]), D(f[7]));
						XYZ max = new XYZ(D(f[8]), D(f[9]), D(f[10]));
						FamilyInstance insert = new FamilyInstance { Id = Id(f[1]), LevelId = levelId, Name = f[4], Host = document.GetElement(Id(f[3])), Symbol = new FamilySymbol() };
						insert.BoundingBox = new BoundingBoxXYZ { Min = min, Max = max };
						if (f[0] == "door")
						{
							insert.Category = new Category(new ElementId(-2000023), "Doors");
							if (f.Length > 11)
							{
								// An optional twelfth field sets this door type parameter on the
								// symbol.
								insert.Symbol.Parameters[(BuiltInParameter)(-1001305)] = new Parameter(D(f[11]));
							}
						}
						else
						{
							// The window's solid is its box: twelve edges, each joining two corners
							// that differ in one coordinate.
							insert.Category = new Category(new ElementId(-2000014), "Windows");
							// Bit 0 of the index picks X, bit 1 Y, bit 2 Z between min and max;
							// index 0 is min and 7 is max.
							XYZ[] c = Enumerable.Range(0, 8).Select(i => new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z)).ToArray();
							List<Edge> edges = new List<Edge>();
							for (int i = 0; i < 8; i++)
							{
								// An edge is added only along bits that are zero in the index, so
								// each edge comes once from its lower end: corner 5 (binary 101)
								// adds just the edge to corner 7.
								foreach (int bit in new[] { 1, 2, 4 }.Where(b => (i & b) == 0))
								{
									edges.Add(new Edge(new Curve(c[i], c[i | bit])));
								}
							}
							insert.Geometry = new GeometryElement(new GeometryInstance(new GeometryElement(new Solid(edges))));
						}
						document.Add(insert);
						break;
				}
			}
			return document;
		}

		/// <summary>
		/// The invariant culture keeps "." as the decimal separator on every locale.
		/// </summary>
		private static double D(string text)
		{
			return double.Parse(text, CultureInfo.InvariantCulture);
		}

		private static ElementId Id(string text)
		{
			return new ElementId(int.Parse(text, CultureInfo.InvariantCulture));
		}
	}
}
