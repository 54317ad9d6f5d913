/*
 * Exports the rooms of chosen Revit levels to an XML file of boxes and openings, written beside
 * the project file. Execute calls createXML, which asks for levels in a small form. For each
 * checked level it turns every bounded room's outer boundary into a polygon, simplifies it with
 * points_on_line and cuts it into four-corner boxes with split_into_boxes. Doors, windows and
 * internal cuts become apertures, each linked on output to the boxes whose edges hold it. Box
 * arrays persist across levels while aperture arrays are rebuilt per level, and TBox_ID numbers
 * both boxes and apertures.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Button = System.Windows.Forms.Button;
using CheckBox = System.Windows.Forms.CheckBox;
using Color = System.Drawing.Color;
using Control = System.Windows.Forms.Control;
using Form = System.Windows.Forms.Form;
using Label = System.Windows.Forms.Label;
using Point = System.Drawing.Point;

namespace GeometryConvert
{
	/// <summary>
	/// External command whose Execute runs the whole export; manual transaction and regeneration
	/// modes are declared, and the shown code reads the model and writes an external file without
	/// opening a transaction.
	/// </summary>
	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class GeometryConvert : IExternalCommand
	{
		/// <summary>
		/// Selection filter that admits elements whose category is Rooms, compared by the built-in
		/// category's integer id, and refuses every reference, so a pick made with it selects whole
		/// rooms and never faces or edges.
		/// </summary>
		public class RoomPickFilter : ISelectionFilter
		{
			public bool AllowElement(Element e)
			{
				return e.Category.Id.IntegerValue.Equals((int)BuiltInCategory.OST_Rooms);
			}

			public bool AllowReference(Reference r, XYZ p)
			{
				return false;
			}
		}

		/// <summary>
		/// Feet in a metre: every exported coordinate and height, in Revit's feet, is divided by it.
		/// </summary>
		public double FeetPerMeter = 3.28;

		/// <summary>
		/// Level selection window built in createXML; held as a field so okButton_Click can close
		/// it and let the modal ShowDialog call return.
		/// </summary>
		public Form form;

		/// <summary>
		/// Closing the form ends ShowDialog in createXML, which then exports whatever levels are
		/// checked at that moment; closing the window with its own close box has the same effect.
		/// </summary>
		public void okButton_Click(object sender, EventArgs e)
		{
			form.Close();
		}

		/// <summary>
		/// Writes the export beside the project file, named as its full path plus _Converted.xml,
		/// so Model.rvt gives Model.rvt_Converted.xml. The success dialog appears only after
		/// createXML returns; an exception thrown inside it leaves this method before the dialog
		/// and before Succeeded is returned.
		/// </summary>
		public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			UIApplication uiapp = commandData.Application;
			Document document = uiapp.ActiveUIDocument.Document;
			Element projectInformation = document.ProjectInformation;
			string PathToXML = document.PathName + "_Converted.xml";
			createXML(PathToXML, document);
			TaskDialog taskDialog = new TaskDialog("Конвертация");
			taskDialog.MainInstruction = "Конвертация геометрии успешно завершена!";
			taskDialog.Show();
			return Autodesk.Revit.UI.Result.Succeeded;
		}

		private void GetDoors(Document document)
		{
			FilteredElementCollector filteredElementCollector = new FilteredElementCollector(document);
			filteredElementCollector.OfClass(typeof(Wall)).ToElements();
			foreach (Element wallElement in filteredElementCollector)
			{
				Wall wall = wallElement as Wall;
				LocationCurve locationCurve = wall.Location as LocationCurve;
				foreach (ElementId insertId in wall.FindInserts(true, true, true, true))
				{
					Element insert = document.GetElement(insertId);
					if (insert.Category.Name == "Doors" || insert.Category.Name == "Двери")
					{
						BoundingBoxXYZ boundingBoxXYZ = insert.get_BoundingBox(null);
						_ = locationCurve.Curve.Project(boundingBoxXYZ.Min).XYZPoint;
						_ = locationCurve.Curve.Project(boundingBoxXYZ.Max).XYZPoint;
					}
					if (insert.Category.Name == "Windows" || insert.Category.Name == "Окна")
					{
						insert.get_BoundingBox(null);
					}
				}
			}
		}

		private void GetStairInfo(Document document)
		{
			FilteredElementCollector filteredElementCollector = new FilteredElementCollector(document);
			foreach (Element landing in filteredElementCollector.OfClass(typeof(StairsLanding)).ToElements())
			{
			}
			filteredElementCollector = new FilteredElementCollector(document);
			foreach (Element run in filteredElementCollector.OfClass(typeof(StairsRun)).ToElements())
			{
			}
		}

		private void Getinfo_Level(Document document)
		{
			StringBuilder stringBuilder = new StringBuilder();
			int levelCount = 0;
			FilteredElementCollector filteredElementCollector = new FilteredElementCollector(document);
			foreach (Element levelElement in filteredElementCollector.OfClass(typeof(Level)).ToElements())
			{
				Level level = levelElement as Level;
				if (level != null)
				{
					stringBuilder.Append("\nLevel Name: " + level.Name);
					filteredElementCollector = new FilteredElementCollector(document);
					filteredElementCollector.OfCategory(BuiltInCategory.OST_Rooms);
					Room room = null;
					foreach (Element roomElement in filteredElementCollector)
					{
						room = roomElement as Room;
						if (room.LevelId == level.Id)
						{
							stringBuilder.Append("\n" + room.Name);
						}
					}
					levelCount++;
				}
			}
			stringBuilder.Append("\n\n There are " + levelCount + " levels in the document!");
			TaskDialog.Show("Revit", stringBuilder.ToString());
		}

		private void Getinfo_Room(Room room, Document document)
		{
			string text = "Room: ";
			text = text + "\nRoom Name: " + room.Name;
			LocationPoint locationPoint = room.Location as LocationPoint;
			XYZ point = locationPoint.Point;
			text = text + "\nRoom position: " + XYZToString(point);
			text = text + "\nRoom number: " + room.Number;
			SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions();
			IList<IList<BoundarySegment>> boundarySegments = room.GetBoundarySegments(options);
			if (boundarySegments != null)
			{
				foreach (IList<BoundarySegment> segmentList in boundarySegments)
				{
					text += "\nBoundarySegment of the room: ";
					foreach (BoundarySegment segment in segmentList)
					{
						if (document.GetElement(segment.ElementId) is Wall)
						{
							XYZ startPoint = segment.GetCurve().GetEndPoint(0);
							text = text + "\nCurve start point: " + XYZToString(startPoint);
							XYZ endPoint = segment.GetCurve().GetEndPoint(1);
							text = text + "\nCurve end point: " + XYZToString(endPoint);
							text = text + "\nBoundary element id: " + segment.ElementId.IntegerValue;
						}
					}
				}
			}
			TaskDialog.Show("Revit", text);
		}

		private string XYZToString(XYZ point)
		{
			return "(" + Math.Round(point.X, 8) + ", " + Math.Round(point.Y, 8) + ", " + Math.Round(point.Z, 8) + ")";
		}

		/// <summary>
		/// Removes in place each vertex that lies on the segment between its two neighbours,
		/// shifting later points left and shrinking points_number, then checks the two wrap-around
		/// corners. Example: [(0,0),(2,0),(4,0),(4,4),(0,4)] loses (2,0) and becomes a four-corner
		/// square. The index i steps back after a removal so the same vertex is tested again
		/// against its new neighbour. Expects at least three points on entry.
		/// </summary>
		private void points_on_line(XYZ[] points, ref int points_number)
		{
			for (int i = 0; i < points_number - 2; i++)
			{
				if (point_in_segment(points[i + 1], points[i], points[i + 2]))
				{
					for (int j = i + 1; j < points_number - 1; j++)
					{
						points[j] = points[j + 1];
					}
					points_number--;
					i--;
				}
			}
			if (point_in_segment(points[points_number - 1], points[points_number - 2], points[0]))
			{
				points_number--;
			}
			if (point_in_segment(points[0], points[points_number - 1], points[1]))
			{
				// When the first point is the one lying between its neighbours, the last point is
				// copied over it and the count drops, which removes the first point while keeping
				// the ring's cyclic order.
				points[0] = points[points_number - 1];
				points_number--;
			}
		}

		/// <summary>
		/// Plan distance only: Z is ignored, so two points stacked vertically are 0 apart.
		/// </summary>
		private double segment_len(XYZ x, XYZ y)
		{
			return Math.Sqrt((x.X - y.X) * (x.X - y.X) + (x.Y - y.Y) * (x.Y - y.Y));
		}

		private void point_next_to_point(XYZ[] points, ref int points_number)
		{
			double minLength = 1.0;
			for (int i = 0; i < points_number - 1; i++)
			{
				if (segment_len(points[i], points[i + 1]) < minLength)
				{
					for (int j = i + 1; j < points_number - 1; j++)
					{
						points[j] = points[j + 1];
					}
					points_number--;
					i--;
				}
			}
			if (segment_len(points[points_number - 1], points[0]) < minLength)
			{
				points_number--;
			}
		}

		/// <summary>
		/// Determinant of the 2×2 matrix with rows (a, b) and (c, d), used by split_into_boxes for
		/// Cramer's rule on two lines of the form a·x + b·y + c = 0.
		/// </summary>
		private double det(double a, double b, double c, double d)
		{
			return a * d - b * c;
		}

		/// <summary>
		/// Wraps an index into range 0 to b-1 for the values used here, where a lies between -b and
		/// 2b-1; it is not a general modulo. Example: wrap_index(-1, 6) is 5 and wrap_index(6, 6)
		/// is 0.
		/// </summary>
		private int wrap_index(int a, int b)
		{
			if (a < 0)
			{
				return b + a;
			}
			return a % b;
		}

		/// <summary>
		/// Recursively cuts a room outline into pieces of at most four corners and writes each one
		/// as a box. At the first reflex vertex i, the edge arriving at i is extended until it
		/// meets another vertex or edge inside the room. The outline is then split along that cut,
		/// the cut is recorded as an internal aperture of type 2, and both halves are recursed on.
		/// Four points give a box directly; three points give a box whose fourth corner is the
		/// midpoint of points[1] and points[2]; fewer than three write nothing. An outline of more
		/// than four corners with no reflex vertex is cut from its last vertex to points[2].
		/// </summary>
		private void split_into_boxes(XYZ[] points, int points_number, Room room, ref int aper_num, XYZ[] aper1, XYZ[] aper2, double[] aperZ, int[] apertp, double upper_z, ref int numITEM, ref int TBox_ID, XmlDocument xmlDocument, XmlNode geomNode, XYZ[] box1, XYZ[] box2, XYZ[] box3, XYZ[] box4, int[] boxID, int[] boxRoomID, ref int box_num, ElementId[] boxLevel, ElementId levelId, int TRoomID, string[] apername, int[] aperid)
		{
			// Tolerance for coordinate comparisons, in Revit feet, and for the slope ratios below;
			// the same 1e-5 appears in point_equals_point and point_in_segment.
			double tolerance = 1E-05;
			if (points_number > 4)
			{
				// Each pass either skips a convex vertex or makes one cut, recurses on both halves
				// and breaks, so a single call makes at most one cut.
				for (int i = 0; i < points_number; i++)
				{
					double probeFraction = 0.01;
					// A vertex counts as reflex when a short probe across its corner, from 1%
					// along the previous edge to 1% along the next, leaves the polygon;
					// isSegmentInRoom_Rough only samples 30% to 80% of that probe, so a thin notch
					// can be missed. Convex vertices are skipped.
					bool reflex = ((i != 0) ? ((i != points_number - 1) ? (!isSegmentInRoom_Rough(points[i] + probeFraction * (points[i - 1] - points[i]), points[i] + probeFraction * (points[i + 1] - points[i]), room, points, points_number)) : (!isSegmentInRoom_Rough(points[points_number - 1] + probeFraction * (points[points_number - 2] - points[points_number - 1]), points[points_number - 1] + probeFraction * (points[0] - points[points_number - 1]), room, points, points_number))) : (!isSegmentInRoom_Rough(points[0] + probeFraction * (points[points_number - 1] - points[0]), points[0] + probeFraction * (points[1] - points[0]), room, points, points_number)));
					// Reaching the last vertex without a reflex one means the outline is convex, so
					// the cut from it to points[2] splits off four corners.
					if (!reflex && i < points_number - 1)
					{
						continue;
					}
					// With no reflex vertex, cutToVertex starts true and the candidate search
					// below is skipped, leaving cutVertex at 2. Example: a convex pentagon at i =
					// 4 splits into 4,0,1,2 and 4,3,2, and the three-point half becomes a box
					// through the midpoint case at the end.
					bool cutToVertex = !reflex;
					bool cutToEdge = false;
					int cutVertex = 2;
					int hitEdgeStart = 0;
					int hitEdgeEnd = 0;
					XYZ cutPoint = new XYZ(0.0, 0.0, 0.0);
					// Each candidate stands for the edge from candidate-1 to candidate. The edge
					// into i, the edge out of i and the edge just before the edge into i are
					// skipped, since each shares a vertex with the line being extended.
					for (int candidate = 0; !cutToVertex && candidate < points_number; candidate++)
					{
						if (candidate == i || candidate == wrap_index(i + 1, points_number) || candidate == wrap_index(i - 1, points_number))
						{
							continue;
						}
						bool aligned = false;
						// Edges are treated as parallel when both are horizontal within tolerance,
						// or when their dX/dY ratios differ by less than tolerance squared. Both
						// edges are expressed as dX/dY so that vertical edges never divide by zero
						// here.
						if (Math.Abs(points[wrap_index(i - 1, points_number)].Y - points[i].Y) < tolerance)
						{
							if (Math.Abs(points[wrap_index(candidate - 1, points_number)].Y - points[candidate].Y) < tolerance)
							{
								aligned = true;
							}
						}
						else if (Math.Abs(points[wrap_index(candidate - 1, points_number)].Y - points[candidate].Y) > tolerance && Math.Abs((points[wrap_index(i - 1, points_number)].X - points[i].X) / (points[wrap_index(i - 1, points_number)].Y - points[i].Y) - (points[wrap_index(candidate - 1, points_number)].X - points[candidate].X) / (points[wrap_index(candidate - 1, points_number)].Y - points[candidate].Y)) < tolerance * tolerance)
						{
							aligned = true;
						}
						if (aligned)
						{
							aligned = false;
							// A parallel edge only matters if it lies on the same line as the edge
							// into i, checked by testing collinearity of points[i-1], points[i]
							// and points[candidate]. Parallel edges that are not collinear are
							// skipped, because a line extension can never reach them.
							if (Math.Abs(points[wrap_index(i - 1, points_number)].Y - points[i].Y) < tolerance)
							{
								if (Math.Abs(points[wrap_index(i - 1, points_number)].Y - points[candidate].Y) < tolerance)
								{
									aligned = true;
								}
							}
							else if (Math.Abs(points[wrap_index(i - 1, points_number)].Y - points[candidate].Y) > tolerance && Math.Abs((points[wrap_index(i - 1, points_number)].X - points[i].X) / (points[wrap_index(i - 1, points_number)].Y - points[i].Y) - (points[wrap_index(i - 1, points_number)].X - points[candidate].X) / (points[wrap_index(i - 1, points_number)].Y - points[candidate].Y)) < tolerance * tolerance)
							{
								aligned = true;
							}
							if (!aligned)
							{
								continue;
							}
							// The candidate edge lies on the extension line, so the cut goes to
							// one of its ends: to candidate when both ends are reachable and
							// candidate lies between points[i] and candidate-1, that is the nearer
							// end; otherwise to candidate-1 when the cut to it stays inside;
							// otherwise to candidate when that cut does.
							if (isSegmentInRoom(points[i], points[wrap_index(candidate - 1, points_number)], room, points, points_number))
							{
								if (isSegmentInRoom(points[i], points[candidate], room, points, points_number))
								{
									if (point_in_segment(points[candidate], points[i], points[wrap_index(candidate - 1, points_number)]))
									{
										cutToVertex = true;
										cutVertex = candidate;
										break;
									}
									cutToVertex = true;
									cutVertex = wrap_index(candidate - 1, points_number);
									break;
								}
								cutToVertex = true;
								cutVertex = wrap_index(candidate - 1, points_number);
								break;
							}
							if (isSegmentInRoom(points[i], points[candidate], room, points, points_number))
							{
								cutToVertex = true;
								cutVertex = candidate;
								break;
							}
							continue;
						}
						// Lines through points[i-1]→points[i] and
						// points[candidate-1]→points[candidate], each as a·x + b·y + c = 0.
						// Example: the edge (0,0)→(2,0) gives a = 0, b = 2, c = 0; the edge
						// (4,-1)→(4,3) gives a2 = -4, b2 = 0, c2 = 16; the determinant is 8 and
						// cutPoint is (4,0).
						double a = points[wrap_index(i - 1, points_number)].Y - points[i].Y;
						double b = points[i].X - points[wrap_index(i - 1, points_number)].X;
						double c = (0.0 - a) * points[wrap_index(i - 1, points_number)].X - b * points[wrap_index(i - 1, points_number)].Y;
						double a2 = points[wrap_index(candidate - 1, points_number)].Y - points[candidate].Y;
						double b2 = points[candidate].X - points[wrap_index(candidate - 1, points_number)].X;
						double c2 = (0.0 - a2) * points[wrap_index(candidate - 1, points_number)].X - b2 * points[wrap_index(candidate - 1, points_number)].Y;
						double determinant = det(a, b, a2, b2);
						// cutPoint is the crossing of the two infinite lines and takes the Z of
						// points[i]; the checks below decide whether the cut to it stays inside
						// the room and whether it lies on the candidate edge itself.
						cutPoint = new XYZ((0.0 - det(c, b, c2, b2)) / determinant, (0.0 - det(a, c, a2, c2)) / determinant, points[i].Z);
						if (isSegmentInRoom(points[i], cutPoint, room, points, points_number))
						{
							bool vertexOnCut = false;
							// The cut from points[i] to cutPoint is rejected if any other vertex
							// lies on it. In that case a shorter cut to that vertex is expected to
							// turn up through the collinear branch.
							for (int j = 0; j < points_number; j++)
							{
								if (j != i && j != wrap_index(candidate - 1, points_number) && j != candidate && point_in_segment(points[j], points[i], cutPoint))
								{
									vertexOnCut = true;
									break;
								}
							}
							// cutPoint must fall on the candidate edge itself, not only on its
							// line, for the cut to be used.
							if (!vertexOnCut && point_in_segment(cutPoint, points[wrap_index(candidate - 1, points_number)], points[candidate]))
							{
								// If the intersection lands within tolerance of an existing vertex,
								// that vertex is used as the cut end (cutToVertex), so no
								// near-duplicate point is inserted into the outline.
								if (Math.Abs(points[wrap_index(candidate - 1, points_number)].X - cutPoint.X) < tolerance && Math.Abs(points[wrap_index(candidate - 1, points_number)].Y - cutPoint.Y) < tolerance)
								{
									cutToVertex = true;
									cutVertex = wrap_index(candidate - 1, points_number);
									break;
								}
								if (Math.Abs(points[candidate].X - cutPoint.X) < tolerance && Math.Abs(points[candidate].Y - cutPoint.Y) < tolerance)
								{
									cutToVertex = true;
									cutVertex = candidate;
									break;
								}
								// A cut ending in the middle of an edge (cutToEdge) adds cutPoint as
								// a new corner to both halves. hitEdgeStart and hitEdgeEnd keep the
								// endpoints of the edge that was hit.
								cutToEdge = true;
								hitEdgeStart = wrap_index(candidate - 1, points_number);
								hitEdgeEnd = candidate;
								break;
							}
						}
					}
					// A vertex-to-vertex cut is recorded as a type 2 aperture at the room's top
					// height, and the outline is split at both of its ends.
					if (cutToVertex)
					{
						aper1[aper_num] = points[i];
						aper2[aper_num] = points[cutVertex];
						aperZ[aper_num] = upper_z;
						apertp[aper_num] = 2;
						aper_num++;
						// The forward half runs from i to cutVertex and the backward half runs
						// from i back to cutVertex, both inclusive, which is why each count has
						// +1. Example: with 6 points, i = 1 and cutVertex = 4, the halves are
						// 1,2,3,4 and 1,0,5,4, so 4 points each.
						int forwardCount = wrap_index(cutVertex - i, points_number) + 1;
						XYZ[] forward = new XYZ[forwardCount];
						for (int k = 0; k < forwardCount; k++)
						{
							forward[k] = points[wrap_index(i + k, points_number)];
						}
						int backwardCount = wrap_index(i - cutVertex, points_number) + 1;
						XYZ[] backward = new XYZ[backwardCount];
						for (int l = 0; l < backwardCount; l++)
						{
							backward[l] = points[wrap_index(i - l, points_number)];
						}
						// points_on_line drops corners the cut has made straight, such as a cut
						// end that continues an edge in line, so the halves can come down to four
						// points.
						points_on_line(forward, ref forwardCount);
						points_on_line(backward, ref backwardCount);
						split_into_boxes(forward, forwardCount, room, ref aper_num, aper1, aper2, aperZ, apertp, upper_z, ref numITEM, ref TBox_ID, xmlDocument, geomNode, box1, box2, box3, box4, boxID, boxRoomID, ref box_num, boxLevel, levelId, TRoomID, apername, aperid);
						split_into_boxes(backward, backwardCount, room, ref aper_num, aper1, aper2, aperZ, apertp, upper_z, ref numITEM, ref TBox_ID, xmlDocument, geomNode, box1, box2, box3, box4, boxID, boxRoomID, ref box_num, boxLevel, levelId, TRoomID, apername, aperid);
						break;
					}
					// A reflex vertex for which no candidate gave a cut ends the call here, and
					// this outline writes no boxes.
					if (!cutToEdge)
					{
						return;
					}
					// If the new cut's end falls strictly inside an earlier cut, that earlier cut
					// is split at cutPoint. This keeps every aperture lying on a single box edge,
					// which the box lookup at export needs in order to find both boxes.
					for (int m = 0; m < aper_num; m++)
					{
						if (point_in_segment(cutPoint, aper1[m], aper2[m]) && !point_equals_point(cutPoint, aper1[m]) && !point_equals_point(cutPoint, aper2[m]))
						{
							divide_aper_in_two(ref aper_num, aper1, aper2, aperZ, apertp, aper1[m], aper2[m], cutPoint, upper_z, apername, aperid);
							break;
						}
					}
					aper1[aper_num] = points[i];
					aper2[aper_num] = cutPoint;
					aperZ[aper_num] = upper_z;
					apertp[aper_num] = 2;
					aper_num++;
					// Both halves end at cutPoint instead of at a vertex. Example: with 6 points,
					// i = 1 and the hit edge 3→4, the forward half is 1,2,3,cutPoint and the
					// backward half is 1,0,5,4,cutPoint.
					int forwardToPointCount = wrap_index(hitEdgeEnd - i, points_number) + 1;
					XYZ[] forwardToPoint = new XYZ[forwardToPointCount];
					for (int n = 0; n < forwardToPointCount - 1; n++)
					{
						forwardToPoint[n] = points[wrap_index(i + n, points_number)];
					}
					forwardToPoint[forwardToPointCount - 1] = cutPoint;
					int backwardToPointCount = wrap_index(i - hitEdgeStart, points_number) + 1;
					XYZ[] backwardToPoint = new XYZ[backwardToPointCount];
					for (int k = 0; k < backwardToPointCount - 1; k++)
					{
						backwardToPoint[k] = points[wrap_index(i - k, points_number)];
					}
					backwardToPoint[backwardToPointCount - 1] = cutPoint;
					points_on_line(forwardToPoint, ref forwardToPointCount);
					points_on_line(backwardToPoint, ref backwardToPointCount);
					split_into_boxes(forwardToPoint, forwardToPointCount, room, ref aper_num, aper1, aper2, aperZ, apertp, upper_z, ref numITEM, ref TBox_ID, xmlDocument, geomNode, box1, box2, box3, box4, boxID, boxRoomID, ref box_num, boxLevel, levelId, TRoomID, apername, aperid);
					split_into_boxes(backwardToPoint, backwardToPointCount, room, ref aper_num, aper1, aper2, aperZ, apertp, upper_z, ref numITEM, ref TBox_ID, xmlDocument, geomNode, box1, box2, box3, box4, boxID, boxRoomID, ref box_num, boxLevel, levelId, TRoomID, apername, aperid);
					break;
				}
				return;
			}
			// Four corners are written as one box in their ring order; with fewer than three
			// points nothing is written.
			if (points_number == 4)
			{
				createITEM(ref numITEM, ref TBox_ID, points[0], points[1], points[2], points[3], upper_z, xmlDocument, geomNode, box1, box2, box3, box4, boxID, boxRoomID, ref box_num, boxLevel, levelId, TRoomID);
			}
			else if (points_number == 3)
			{
				createITEM(ref numITEM, ref TBox_ID, points[0], points[1], (points[1] + points[2]) / 2.0, points[2], upper_z, xmlDocument, geomNode, box1, box2, box3, box4, boxID, boxRoomID, ref box_num, boxLevel, levelId, TRoomID);
			}
		}

		/// <summary>
		/// A per-axis test including Z, not a distance test: (0,0,0) and
		/// (0.000009,0.000009,0.000009) count as equal, while a difference of 0.00002 in one axis
		/// does not.
		/// </summary>
		private bool point_equals_point(XYZ p1, XYZ p2)
		{
			double tolerance = 1E-05;
			if (Math.Abs(p1.X - p2.X) < tolerance && Math.Abs(p1.Y - p2.Y) < tolerance && Math.Abs(p1.Z - p2.Z) < tolerance)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Splits an aperture in two at D, growing aper_num by one. It first looks for the aperture
		/// running from A to B in either direction; if found, that entry is removed by shifting
		/// later entries down, and A→D and D→B are written as type 2 at upper_z. If none matches,
		/// the first aperture holding D strictly inside at about the same Z is split instead, both
		/// halves keeping its Z, type, name and id.
		/// </summary>
		private void divide_aper_in_two(ref int aper_num, XYZ[] aper1, XYZ[] aper2, double[] aperZ, int[] apertp, XYZ A, XYZ B, XYZ D, double upper_z, string[] apername, int[] aperid)
		{
			int count = aper_num;
			bool divided = false;
			for (int i = 0; i < count; i++)
			{
				if (!(point_equals_point(A, aper1[i]) && point_equals_point(B, aper2[i])) && !(point_equals_point(B, aper1[i]) && point_equals_point(A, aper2[i])))
				{
					continue;
				}
				for (int j = i; j < count - 1; j++)
				{
					aper1[j] = aper1[j + 1];
					aper2[j] = aper2[j + 1];
					aperZ[j] = aperZ[j + 1];
					apertp[j] = apertp[j + 1];
					apername[j] = apername[j + 1];
					aperid[j] = aperid[j + 1];
				}
				// After the shift the freed slot is aper_num-1 and slot aper_num is new, so the
				// two halves end up at the end of the list.
				aper1[aper_num - 1] = A;
				aper2[aper_num - 1] = D;
				aperZ[aper_num - 1] = upper_z;
				apertp[aper_num - 1] = 2;
				aper1[aper_num] = D;
				aper2[aper_num] = B;
				aperZ[aper_num] = upper_z;
				apertp[aper_num] = 2;
				aper_num++;
				divided = true;
				break;
			}
			if (divided)
			{
				return;
			}
			for (int k = 0; k < count; k++)
			{
				if (!point_equals_point(D, aper1[k]) && !point_equals_point(D, aper2[k]) && point_in_segment(D, aper1[k], aper2[k]) && Math.Abs(D.Z - aper1[k].Z) < 0.0001)
				{
					XYZ start = aper1[k];
					XYZ end = aper2[k];
					double z = aperZ[k];
					int type = apertp[k];
					string name = apername[k];
					int id = aperid[k];
					for (int l = k; l < count - 1; l++)
					{
						aper1[l] = aper1[l + 1];
						aper2[l] = aper2[l + 1];
						aperZ[l] = aperZ[l + 1];
						apertp[l] = apertp[l + 1];
						apername[l] = apername[l + 1];
						aperid[l] = aperid[l + 1];
					}
					aper1[aper_num - 1] = start;
					aper2[aper_num - 1] = D;
					aperZ[aper_num - 1] = z;
					apertp[aper_num - 1] = type;
					apername[aper_num - 1] = name;
					aperid[aper_num - 1] = id;
					aper1[aper_num] = D;
					aper2[aper_num] = end;
					aperZ[aper_num] = z;
					apertp[aper_num] = type;
					apername[aper_num] = name;
					aperid[aper_num] = id;
					aper_num++;
					break;
				}
			}
		}

		/// <summary>
		/// Tests plan position only, with Z ignored. The residual a·t.X + b·t.Y + c equals the
		/// distance from the line times the segment length, so the 1e-5 bound is tighter for longer
		/// segments: for a 10-foot segment a point passes only within 1e-6 feet of the line.
		/// point_in_box then keeps it between the ends.
		/// </summary>
		private bool point_in_segment(XYZ t, XYZ p1, XYZ p2)
		{
			double tolerance = 1E-05;
			double a = p2.Y - p1.Y;
			double b = p1.X - p2.X;
			double c = (0.0 - a) * p1.X - b * p1.Y;
			if (Math.Abs(a * t.X + b * t.Y + c) > tolerance)
			{
				return false;
			}
			return point_in_box(t, p1, p2);
		}

		/// <summary>
		/// Inclusive bounding-box test on X and Y, each bound widened by 1e-5, so a point exactly
		/// at a corner, or just outside within tolerance, passes.
		/// </summary>
		private bool point_in_box(XYZ t, XYZ p1, XYZ p2)
		{
			double tolerance = 1E-05;
			if (Math.Abs(t.X - Math.Min(p1.X, p2.X)) <= tolerance || Math.Min(p1.X, p2.X) <= t.X)
			{
				if (Math.Abs(Math.Max(p1.X, p2.X) - t.X) <= tolerance || Math.Max(p1.X, p2.X) >= t.X)
				{
					if (Math.Abs(t.Y - Math.Min(p1.Y, p2.Y)) <= tolerance || Math.Min(p1.Y, p2.Y) <= t.Y)
					{
						return Math.Abs(Math.Max(p1.Y, p2.Y) - t.Y) <= tolerance || Math.Max(p1.Y, p2.Y) >= t.Y;
					}
					return false;
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// True when both ends of p1–p2 lie on one and the same edge of the quadrilateral
		/// b1-b2-b3-b4, including the closing edge b4-b1; ends lying on two different edges do not
		/// count.
		/// </summary>
		private bool segment_on_box(XYZ p1, XYZ p2, XYZ b1, XYZ b2, XYZ b3, XYZ b4)
		{
			return (point_in_segment(p1, b1, b2) && point_in_segment(p2, b1, b2)) || (point_in_segment(p1, b2, b3) && point_in_segment(p2, b2, b3)) || (point_in_segment(p1, b3, b4) && point_in_segment(p2, b3, b4)) || (point_in_segment(p1, b4, b1) && point_in_segment(p2, b4, b1));
		}

		/// <summary>
		/// Tests, in either direction, whether an aperture with these end points already exists, so
		/// a door shared by two boxes, or a door or window met on several boundary segments, is
		/// added only once.
		/// </summary>
		private bool aperture_exists(XYZ p1, XYZ p2, XYZ[] aper1, XYZ[] aper2, int aper_num)
		{
			for (int i = 0; i < aper_num; i++)
			{
				if ((point_equals_point(p1, aper1[i]) && point_equals_point(p2, aper2[i])) || (point_equals_point(p1, aper2[i]) && point_equals_point(p2, aper1[i])))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Samples 1023 points at fractions 1/1024 to 1023/1024 of the segment against the polygon
		/// in points, leaving both ends out so that ends lying on the outline itself cannot decide
		/// the result. Every sample is tested, even after one has failed.
		/// </summary>
		private bool isSegmentInRoom(XYZ p1, XYZ p2, Room room, XYZ[] points, int point_num)
		{
			bool result = true;
			for (int i = 0; i < 1023; i++)
			{
				if (!point_in_polygon(p1 + (p2 - p1) * ((i + 1) / 1024.0), points, point_num))
				{
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Six samples, at fractions 0.3 to 0.8 in steps of 0.1, each checked against the polygon
		/// the same way as in isSegmentInRoom.
		/// </summary>
		private bool isSegmentInRoom_Rough(XYZ p1, XYZ p2, Room room, XYZ[] points, int point_num)
		{
			bool result = true;
			for (int i = 2; i < 8; i++)
			{
				if (!point_in_polygon(p1 + (p2 - p1) * ((i + 1) / 10.0), points, point_num))
				{
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Copies the first point_num vertices into X and Y arrays for the crossing test; the Z of
		/// both the point and the outline plays no part.
		/// </summary>
		private bool point_in_polygon(XYZ point, XYZ[] points, int point_num)
		{
			double[] vertx = new double[point_num];
			double[] verty = new double[point_num];
			for (int i = 0; i < point_num; i++)
			{
				vertx[i] = points[i].X;
				verty[i] = points[i].Y;
			}
			return point_in_polygon(point_num, vertx, verty, point.X, point.Y);
		}

		/// <summary>
		/// Even-odd ray test: each edge whose Y span straddles the test point, and whose crossing
		/// lies at or to the right of testx, flips the result. The straddle condition makes the
		/// edge's two Y values differ, so the division never sees zero. The 1e-7 slack counts a
		/// point lying exactly on a crossing as crossed.
		/// </summary>
		private bool point_in_polygon(int nvert, double[] vertx, double[] verty, double testx, double testy)
		{
			double tolerance = 1E-07;
			bool result = false;
			int i = 0;
			int j = nvert - 1;
			while (i < nvert)
			{
				if (verty[i] >= testy - tolerance != verty[j] >= testy - tolerance && testx <= (vertx[j] - vertx[i]) * (testy - verty[i]) / (verty[j] - verty[i]) + vertx[i] + tolerance)
				{
					result = !result;
				}
				// j trails i by one and starts at the last vertex, so the closing edge from the
				// last vertex to the first is tested first.
				j = i++;
			}
			return result;
		}

		/// <summary>
		/// Appends one box named ITEM&lt;n&gt; under the room GEOM and records its four plan
		/// corners, level, TBox_ID and room id at slot box_num. Aperture matching later searches
		/// those arrays. Corners are divided by FeetPerMeter on output; for example, 32.8 becomes
		/// 10. DOWNXYZ keeps each corner's own Z and UPXYZ uses z for all four. Commas are replaced
		/// with dots so that decimal-comma cultures still write dot decimals.
		/// </summary>
		private void createITEM(ref int numITEM, ref int TBox_ID, XYZ p1, XYZ p2, XYZ p3, XYZ p4, double z, XmlDocument xmlDocument, XmlNode geomNode, XYZ[] box1, XYZ[] box2, XYZ[] box3, XYZ[] box4, int[] boxID, int[] boxRoomID, ref int box_num, ElementId[] boxLevel, ElementId levelId, int TRoomID)
		{
			numITEM++;
			XmlNode itemNode = xmlDocument.CreateElement("ITEM" + numITEM);
			geomNode.AppendChild(itemNode);
			XmlNode classNameNode = xmlDocument.CreateElement("CLASSNAME");
			classNameNode.InnerText = "THexagedron";
			itemNode.AppendChild(classNameNode);
			// TBox_ID is raised before use, so box IDs start at 1 and 0 stays free to mean no box
			// in the aperture list.
			TBox_ID++;
			XmlNode idNode = xmlDocument.CreateElement("ID");
			idNode.InnerText = TBox_ID.ToString();
			itemNode.AppendChild(idNode);
			// Corners are stored in feet, before the division below, because apertures are matched
			// against them in feet.
			box1[box_num] = p1;
			box2[box_num] = p2;
			box3[box_num] = p3;
			box4[box_num] = p4;
			boxLevel[box_num] = levelId;
			boxID[box_num] = TBox_ID;
			boxRoomID[box_num] = TRoomID;
			box_num++;
			XmlNode tpNode = xmlDocument.CreateElement("TP");
			tpNode.InnerText = "0";
			itemNode.AppendChild(tpNode);
			XmlNode nameNode = xmlDocument.CreateElement("NAME");
			nameNode.InnerText = "Блок_" + TBox_ID;
			itemNode.AppendChild(nameNode);
			p1 /= FeetPerMeter;
			p2 /= FeetPerMeter;
			p3 /= FeetPerMeter;
			p4 /= FeetPerMeter;
			XmlNode downNode = xmlDocument.CreateElement("DOWNXYZ");
			string downText = "";
			downText = downText + Math.Round(p1.X, 8) + " " + Math.Round(p1.Y, 8) + " " + Math.Round(p1.Z, 8);
			downText = downText + " " + Math.Round(p2.X, 8) + " " + Math.Round(p2.Y, 8) + " " + Math.Round(p2.Z, 8);
			downText = downText + " " + Math.Round(p3.X, 8) + " " + Math.Round(p3.Y, 8) + " " + Math.Round(p3.Z, 8);
			downText = downText + " " + Math.Round(p4.X, 8) + " " + Math.Round(p4.Y, 8) + " " + Math.Round(p4.Z, 8);
			downNode.InnerText = downText.Replace(",", ".");
			itemNode.AppendChild(downNode);
			XmlNode upNode = xmlDocument.CreateElement("UPXYZ");
			string upText = "";
			upText = upText + Math.Round(p1.X, 8) + " " + Math.Round(p1.Y, 8) + " " + Math.Round(z / FeetPerMeter, 8);
			upText = upText + " " + Math.Round(p2.X, 8) + " " + Math.Round(p2.Y, 8) + " " + Math.Round(z / FeetPerMeter, 8);
			upText = upText + " " + Math.Round(p3.X, 8) + " " + Math.Round(p3.Y, 8) + " " + Math.Round(z / FeetPerMeter, 8);
			upText = upText + " " + Math.Round(p4.X, 8) + " " + Math.Round(p4.Y, 8) + " " + Math.Round(z / FeetPerMeter, 8);
			upNode.InnerText = upText.Replace(",", ".");
			itemNode.AppendChild(upNode);
		}

		/// <summary>
		/// Copies the first points_source_number entries and sets the destination count to match;
		/// the destination array must hold at least that many.
		/// </summary>
		private void copy_points(XYZ[] points_source, XYZ[] points_dest, ref int points_source_number, ref int points_dest_number)
		{
			for (int i = 0; i < points_source_number; i++)
			{
				points_dest[i] = points_source[i];
			}
			points_dest_number = points_source_number;
		}

		private void roll_points(XYZ[] points, int points_number, int d)
		{
			XYZ[] rolled = new XYZ[points_number];
			int points_dest_number = points_number;
			for (int i = 0; i < d; i++)
			{
				rolled[i] = points[points_number - d + i];
			}
			for (int j = d; j < points_number; j++)
			{
				rolled[j] = points[j - d];
			}
			copy_points(rolled, points, ref points_number, ref points_dest_number);
		}

		/// <summary>
		/// An existing file is deleted, and a file holding only an empty BUILDING root is written
		/// and loaded back. Everything is appended under a new ROOT inside that root, so the output
		/// nests BUILDING, ROOT and a second BUILDING. The level form must close before any floor
		/// is exported, and the document is saved only at the end, so a failure partway leaves just
		/// the empty skeleton on disk.
		/// </summary>
		private void createXML(string pathToXml, Document document)
		{
			if (File.Exists(pathToXml))
			{
				File.Delete(pathToXml);
			}
			if (!File.Exists(pathToXml))
			{
				XmlTextWriter xmlTextWriter = new XmlTextWriter(pathToXml, Encoding.UTF8);
				xmlTextWriter.WriteStartDocument();
				xmlTextWriter.WriteStartElement("BUILDING");
				xmlTextWriter.WriteEndElement();
				xmlTextWriter.Close();
			}
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.Load(pathToXml);
			XmlNode rootNode = xmlDocument.CreateElement("ROOT");
			xmlDocument.DocumentElement.AppendChild(rootNode);
			// Box tables shared by every floor, with room for a million boxes; entry k of box1 to
			// box4, boxID, boxRoomID and boxLevel together describe one box, and box_num counts
			// the entries in use.
			XYZ[] box1 = new XYZ[1000000];
			XYZ[] box2 = new XYZ[1000000];
			XYZ[] box3 = new XYZ[1000000];
			XYZ[] box4 = new XYZ[1000000];
			int[] boxID = new int[1000000];
			int[] boxRoomID = new int[1000000];
			ElementId[] boxLevel = new ElementId[1000000];
			int box_num = 0;
			// TBox_ID numbers boxes and apertures alike and is not reset between floors or rooms,
			// so no two box or aperture IDs in the file are the same.
			int TBox_ID = 0;
			// Building node fields are constants; its FLOORLIST receives one ITEM per exported
			// level, followed by a Count.
			XmlNode buildingNode = xmlDocument.CreateElement("BUILDING");
			rootNode.AppendChild(buildingNode);
			XmlNode buildingClassNameNode = xmlDocument.CreateElement("CLASSNAME");
			buildingClassNameNode.InnerText = "TBuilding";
			buildingNode.AppendChild(buildingClassNameNode);
			XmlNode buildingIdNode = xmlDocument.CreateElement("ID");
			buildingIdNode.InnerText = "4";
			buildingNode.AppendChild(buildingIdNode);
			XmlNode buildingTpNode = xmlDocument.CreateElement("TP");
			buildingTpNode.InnerText = "4";
			buildingNode.AppendChild(buildingTpNode);
			XmlNode buildingNameNode = xmlDocument.CreateElement("NAME");
			buildingNameNode.InnerText = "Здание";
			buildingNode.AppendChild(buildingNameNode);
			XmlNode floorListNode = xmlDocument.CreateElement("FLOORLIST");
			buildingNode.AppendChild(floorListNode);
			// Modal form listing every level by name with all entries checked at the start; the
			// ticks left when it closes decide which levels are exported.
			form = new Form();
			form.Size = new Size(344, 480);
			form.Text = "Converting Data";
			CheckedListBox checkedListBox = new CheckedListBox();
			checkedListBox.Location = new Point(10, 25);
			checkedListBox.TabIndex = 0;
			checkedListBox.Size = new Size(306, 379);
			checkedListBox.Parent = form;
			Label label = new Label();
			label.AutoSize = true;
			label.Location = new Point(9, 9);
			label.Name = "label1";
			label.Size = new Size(121, 13);
			label.TabIndex = 2;
			label.Text = "Select levels to convert:";
			label.Parent = form;
			Button button = new Button();
			button.Location = new Point(126, 410);
			button.TabIndex = 1;
			button.Text = "OK";
			button.Size = new Size(75, 23);
			button.Parent = form;
			button.Click += okButton_Click;
			int levelCount = 0;
			FilteredElementCollector levelCollector = new FilteredElementCollector(document);
			levelCollector.OfClass(typeof(Level));
			foreach (Element levelElement in levelCollector.ToElements())
			{
				Level listLevel = levelElement as Level;
				if (listLevel != null)
				{
					levelCount++;
					checkedListBox.Items.Add(listLevel.Name, CheckState.Checked);
				}
			}
			// ShowDialog blocks until the form closes; the level selection is read from
			// checkedListBox afterwards.
			form.ShowDialog();
			StringBuilder stringBuilder = new StringBuilder();
			int floorNumber = 0;
			FilteredElementCollector floorCollector = new FilteredElementCollector(document);
			floorCollector.OfClass(typeof(Level));
			foreach (Element levelElement in floorCollector.ToElements())
			{
				Level level = levelElement as Level;
				// Levels are matched by name, so when two levels share a name, leaving either
				// entry checked exports both.
				if (level == null || !checkedListBox.CheckedItems.Contains(level.Name))
				{
					continue;
				}
				stringBuilder.Append("\nLevel Name: " + level.Name);
				// Floors are named ITEM0, ITEM1 and so on, while NUMBER is written after
				// floorNumber is raised and so starts at 1; the floor ID is the Revit level id.
				XmlNode floorNode = xmlDocument.CreateElement("ITEM" + floorNumber);
				floorListNode.AppendChild(floorNode);
				XmlNode floorClassNameNode = xmlDocument.CreateElement("CLASSNAME");
				floorClassNameNode.InnerText = "TFloor";
				floorNode.AppendChild(floorClassNameNode);
				XmlNode floorIdNode = xmlDocument.CreateElement("ID");
				floorIdNode.InnerText = level.Id.ToString();
				floorNode.AppendChild(floorIdNode);
				XmlNode floorTpNode = xmlDocument.CreateElement("TP");
				floorTpNode.InnerText = "0";
				floorNode.AppendChild(floorTpNode);
				XmlNode floorNameNode = xmlDocument.CreateElement("NAME");
				floorNameNode.InnerText = level.Name;
				floorNode.AppendChild(floorNameNode);
				floorNumber++;
				XmlNode floorNumberNode = xmlDocument.CreateElement("NUMBER");
				floorNumberNode.InnerText = floorNumber.ToString();
				floorNode.AppendChild(floorNumberNode);
				XmlNode roomListNode = xmlDocument.CreateElement("ROOMLIST");
				floorNode.AppendChild(roomListNode);
				int roomNumber = 0;
				// Aperture tables are rebuilt for each floor, so one floor's openings and cuts
				// never appear in another floor's APERTURELIST. Slot k of each array is one
				// aperture: type 0 for doors, 1 for windows, 2 for cuts and outer door lines, and
				// 3 set at output for doors linked to fewer than two boxes.
				XYZ[] aper1 = new XYZ[10000000];
				XYZ[] aper2 = new XYZ[10000000];
				double[] aperZ = new double[10000000];
				int[] apertp = new int[10000000];
				string[] apername = new string[10000000];
				int[] aperid = new int[10000000];
				int aper_num = 0;
				FilteredElementCollector roomCollector = new FilteredElementCollector(document);
				roomCollector.OfCategory(BuiltInCategory.OST_Rooms);
				Room room = null;
				double minZ = 1000000.0;
				// The room collector covers the whole document and is filtered by level here, so
				// each floor walks every room once.
				foreach (Element roomElement in roomCollector)
				{
					room = roomElement as Room;
					if (room.LevelId != level.Id)
					{
						continue;
					}
					// segmentCount reserves two slots per boundary segment across all loops, the
					// most points the ring assembly below can add; a room with no segments is
					// skipped and writes no ITEM.
					int segmentCount = 0;
					IList<IList<BoundarySegment>> boundarySegments = room.GetBoundarySegments(new SpatialElementBoundaryOptions());
					if (boundarySegments != null)
					{
						foreach (IList<BoundarySegment> segmentList in boundarySegments)
						{
							foreach (BoundarySegment segment in segmentList)
							{
								Element boundaryElement = document.GetElement(segment.ElementId);
								if (!(boundaryElement is ModelLine))
								{
									segmentCount++;
									segmentCount++;
								}
								else if (boundaryElement is ModelLine)
								{
									segmentCount++;
									segmentCount++;
								}
							}
						}
					}
					if (segmentCount <= 0)
					{
						continue;
					}
					// Room ITEM numbers count only the rooms exported on this floor; the room ID
					// is its Revit element id.
					XmlNode roomNode = xmlDocument.CreateElement("ITEM" + roomNumber);
					roomListNode.AppendChild(roomNode);
					roomNumber++;
					XmlNode roomClassNameNode = xmlDocument.CreateElement("CLASSNAME");
					roomClassNameNode.InnerText = "TRoom";
					roomNode.AppendChild(roomClassNameNode);
					XmlNode roomIdNode = xmlDocument.CreateElement("ID");
					roomIdNode.InnerText = room.Id.ToString();
					roomNode.AppendChild(roomIdNode);
					XmlNode roomTpNode = xmlDocument.CreateElement("TP");
					roomTpNode.InnerText = "0";
					roomNode.AppendChild(roomTpNode);
					XmlNode roomNameNode = xmlDocument.CreateElement("NAME");
					roomNameNode.InnerText = room.Name;
					roomNode.AppendChild(roomNameNode);
					XmlNode geomNode = xmlDocument.CreateElement("GEOM");
					roomNode.AppendChild(geomNode);
					XYZ[] points = new XYZ[segmentCount];
					int points_number = 0;
					if (boundarySegments != null)
					{
						foreach (IList<BoundarySegment> segmentList in boundarySegments)
						{
							foreach (BoundarySegment segment in segmentList)
							{
								document.GetElement(segment.ElementId);
								XYZ startPoint = segment.GetCurve().GetEndPoint(0);
								XYZ endPoint = segment.GetCurve().GetEndPoint(1);
								// The ring grows by matching segment ends with point_equals_point.
								// Example: segments A→B, B→C, C→A give [A,B], then [A,B,C], then
								// [A,B,C,A]; the closing duplicate is removed after the loop.
								if (points_number == 0)
								{
									points[points_number] = startPoint;
									points_number++;
									points[points_number] = endPoint;
									points_number++;
									continue;
								}
								bool connected = false;
								for (int j = 0; j < points_number; j++)
								{
									if (!point_equals_point(points[j], startPoint))
									{
										continue;
									}
									connected = true;
									// A segment whose far end already sits next to the matched
									// point adds nothing. Otherwise the far end is inserted right
									// after the match, shifting later points one slot right, or is
									// appended when the match is last.
									if (j + 1 < points_number && j - 1 > -1 && (point_equals_point(points[j + 1], endPoint) || point_equals_point(points[j - 1], endPoint)))
									{
										break;
									}
									if (j < points_number - 1)
									{
										for (int k = points_number; k > j + 1; k--)
										{
											points[k] = points[k - 1];
										}
										points[j + 1] = endPoint;
										points_number++;
									}
									else
									{
										points[points_number] = endPoint;
										points_number++;
									}
									break;
								}
								// If the start matched nothing, the end is tried the same way,
								// with the start inserted after it, which takes segments running
								// against the ring's direction.
								if (!connected)
								{
									for (int j = 0; j < points_number; j++)
									{
										if (!point_equals_point(points[j], endPoint))
										{
											continue;
										}
										connected = true;
										if (j + 1 < points_number && j - 1 > -1 && (point_equals_point(points[j + 1], startPoint) || point_equals_point(points[j - 1], startPoint)))
										{
											break;
										}
										if (j < points_number - 1)
										{
											for (int k = points_number; k > j + 1; k--)
											{
												points[k] = points[k - 1];
											}
											points[j + 1] = startPoint;
											points_number++;
										}
										else
										{
											points[points_number] = startPoint;
											points_number++;
										}
										break;
									}
								}
								// A segment touching no existing point adds both of its ends as a
								// new pair.
								if (!connected)
								{
									points[points_number] = startPoint;
									points_number++;
									points[points_number] = endPoint;
									points_number++;
								}
							}
							// Only the first loop, the outer boundary, makes the ring; inner loops
							// such as a column's are left out of it.
							break;
						}
					}
					// Drops the last point when it repeats the first, so the ring has no closing
					// duplicate.
					if (point_equals_point(points[points_number - 1], points[0]))
					{
						points_number--;
					}
					for (int j = 0; j < points_number; j++)
					{
						if (points[j].Z < minZ)
						{
							minZ = points[j].Z;
						}
					}
					// Collinear corners are removed before cutting so that a straight wall split
					// into several segments does not make extra boxes.
					points_on_line(points, ref points_number);
					XYZ[] pointsCopy = new XYZ[points_number];
					int points_dest_number = points_number;
					copy_points(points, pointsCopy, ref points_number, ref points_dest_number);
					// upper_z is the top of the room's bounding box, or 0 when it has none; it
					// becomes the top face of every box and the height of every cut.
					BoundingBoxXYZ boundingBoxXYZ = room.get_BoundingBox(null);
					double upper_z = 0.0;
					if (boundingBoxXYZ != null)
					{
						upper_z = boundingBoxXYZ.Max.Z;
					}
					// numITEM starts at -1 so the first box is ITEM0 and GEOM's Count is numITEM +
					// 1.
					int numITEM = -1;
					// Boxes and cut apertures are written before any opening is placed, because
					// the door and window code below searches the boxes of this room that already
					// exist.
					split_into_boxes(points, points_number, room, ref aper_num, aper1, aper2, aperZ, apertp, upper_z, ref numITEM, ref TBox_ID, xmlDocument, geomNode, box1, box2, box3, box4, boxID, boxRoomID, ref box_num, boxLevel, level.Id, room.Id.IntegerValue, apername, aperid);
					boundarySegments = room.GetBoundarySegments(new SpatialElementBoundaryOptions());
					if (boundarySegments != null)
					{
						foreach (IList<BoundarySegment> segmentList in boundarySegments)
						{
							foreach (BoundarySegment segment in segmentList)
							{
								// Only wall segments carry openings here; segments bounded by
								// other elements are skipped.
								Wall wall = document.GetElement(segment.ElementId) as Wall;
								if (wall == null)
								{
									continue;
								}
								LocationCurve wallCurve = wall.Location as LocationCurve;
								double wallWidth = wall.Width;
								XYZ normal = new XYZ(0.0, 0.0, 1.0);
								// The wall's location line is offset by half its width to both
								// faces. Door openings are projected onto each face: the door
								// lies on innerSide and its far edge on outerSide, whichever
								// face the room is on.
								Curve innerSide = wallCurve.Curve.CreateOffset(wallWidth / 2.0 * -1.0, normal);
								Curve outerSide = wallCurve.Curve.CreateOffset(wallWidth / 2.0, normal);
								foreach (ElementId insertId in wall.FindInserts(true, true, true, true))
								{
									Element insert = document.GetElement(insertId);
									// Inserts hosted on this wall but placed on another level are
									// left to that level's export.
									if (insert.LevelId != level.Id)
									{
										continue;
									}
									// Doors and windows are recognised by their category name in
									// English or Russian.
									if (insert.Category.Name == "Doors" || insert.Category.Name == "Двери")
									{
										// The door is kept when its type lacks this parameter, the
										// parameter has no value, or its value is above 0.01; only
										// a set value of 0.01 or less drops it.
										Parameter doorParameter = (insert as FamilyInstance).Symbol.get_Parameter((BuiltInParameter)(-1001305));
										double doorParameterValue = -1.0;
										bool doorHasValue = false;
										if (doorParameter != null && doorParameter.HasValue)
										{
											doorHasValue = true;
											doorParameterValue = doorParameter.AsDouble();
										}
										if (doorParameter == null || !doorHasValue || doorHasValue && doorParameterValue > 0.01)
										{
											BoundingBoxXYZ doorBox = insert.get_BoundingBox(null);
											XYZ projectedMin = innerSide.Project(doorBox.Min).XYZPoint;
											XYZ doorStart = new XYZ(projectedMin.X, projectedMin.Y, doorBox.Min.Z);
											XYZ projectedMax = innerSide.Project(doorBox.Max).XYZPoint;
											XYZ doorEnd = new XYZ(projectedMax.X, projectedMax.Y, doorBox.Min.Z);
											// Each end is pulled in by a tenth of the opening's
											// length, so the aperture covers its middle 80
											// percent: an opening projected from 0 to 3 feet along
											// the face becomes 0.3 to 2.7. Both ends take the
											// bounding box's bottom Z.
											XYZ doorDirection = doorEnd - doorStart;
											doorStart += doorDirection * 0.1;
											doorEnd += doorDirection * -0.1;
											// Only boxes of this room on this level are searched;
											// the first box with an edge holding both ends stops
											// the search, whether or not the door was new.
											for (int b = 0; b < box_num; b++)
											{
												if (boxLevel[b] != level.Id || boxRoomID[b] != room.Id.IntegerValue || !segment_on_box(doorStart, doorEnd, box1[b], box2[b], box3[b], box4[b]))
												{
													continue;
												}
												if (!aperture_exists(doorStart, doorEnd, aper1, aper2, aper_num))
												{
													apername[aper_num] = insert.Name;
													aperid[aper_num] = insert.Id.IntegerValue;
													aper1[aper_num] = doorStart;
													aper2[aper_num] = doorEnd;
													aperZ[aper_num] = doorBox.Max.Z;
													apertp[aper_num] = 0;
													aper_num++;
												}
												break;
											}
											XYZ innerStart = doorStart;
											XYZ innerEnd = doorEnd;
											projectedMin = outerSide.Project(doorBox.Min).XYZPoint;
											doorStart = new XYZ(projectedMin.X, projectedMin.Y, doorBox.Min.Z);
											projectedMax = outerSide.Project(doorBox.Max).XYZPoint;
											doorEnd = new XYZ(projectedMax.X, projectedMax.Y, doorBox.Min.Z);
											doorDirection = doorEnd - doorStart;
											doorStart += doorDirection * 0.1;
											doorEnd += doorDirection * -0.1;
											// box_num is copied because createITEM below adds a
											// box, and the loop must not go on to scan that new
											// box.
											int boxCount = box_num;
											for (int b = 0; b < boxCount; b++)
											{
												if (boxLevel[b] != level.Id || boxRoomID[b] != room.Id.IntegerValue || !segment_on_box(doorStart, doorEnd, box1[b], box2[b], box3[b], box4[b]))
												{
													continue;
												}
												// When a box of this room has an edge on the outer
												// line and that line is new, it becomes a type 2
												// aperture and a wall-thickness box is added between
												// the outer and inner lines.
												if (!aperture_exists(doorStart, doorEnd, aper1, aper2, aper_num))
												{
													aper1[aper_num] = doorStart;
													aper2[aper_num] = doorEnd;
													aperZ[aper_num] = doorBox.Max.Z;
													apertp[aper_num] = 2;
													aper_num++;
													// Adds a wall-thickness box spanning the inner and
													// outer opening lines, so the door aperture links
													// the box beyond innerSide to this box.
													createITEM(ref numITEM, ref TBox_ID, doorStart, doorEnd, innerEnd, innerStart, upper_z, xmlDocument, geomNode, box1, box2, box3, box4, boxID, boxRoomID, ref box_num, boxLevel, level.Id, room.Id.IntegerValue);
													// The door is added here unless a room on innerSide
													// added it, so with no room there it is an exit.
													if (!aperture_exists(innerStart, innerEnd, aper1, aper2, aper_num))
													{
														apername[aper_num] = insert.Name;
														aperid[aper_num] = insert.Id.IntegerValue;
														aper1[aper_num] = innerStart;
														aper2[aper_num] = innerEnd;
														aperZ[aper_num] = doorBox.Max.Z;
														apertp[aper_num] = 0;
														aper_num++;
													}
												}
												break;
											}
										}
									}
									if (insert.Category.Name == "Windows" || insert.Category.Name == "Окна")
									{
										BoundingBoxXYZ windowBox = insert.get_BoundingBox(null);
										// The window is projected onto the face that this boundary
										// segment runs along, whichever way the wall was drawn.
										XYZ segmentPoint = segment.GetCurve().GetEndPoint(0);
										Curve windowSide = segment_len(outerSide.Project(segmentPoint).XYZPoint, segmentPoint) < segment_len(innerSide.Project(segmentPoint).XYZPoint, segmentPoint) ? outerSide : innerSide;
										XYZ windowStart = windowSide.Project(windowBox.Min).XYZPoint;
										XYZ windowEnd = windowSide.Project(windowBox.Max).XYZPoint;
										for (int b = 0; b < box_num; b++)
										{
											if (boxLevel[b] != level.Id || boxRoomID[b] != room.Id.IntegerValue || !segment_on_box(windowStart, windowEnd, box1[b], box2[b], box3[b], box4[b]))
											{
												continue;
											}
											// Top and bottom come from the Z of every solid edge
											// end in the window's instance geometry; with no solid
											// edges they stay at -1000000 and 1000000 and are
											// written as they are.
											double top = -1000000.0;
											double bottom = 1000000.0;
											Options options = new Options();
											foreach (GeometryObject geometryObject in insert.get_Geometry(options))
											{
												GeometryInstance geometryInstance = geometryObject as GeometryInstance;
												if (geometryInstance == null)
												{
													continue;
												}
												foreach (GeometryObject instanceObject in geometryInstance.GetInstanceGeometry())
												{
													Curve curve = instanceObject as Curve;
													if (curve != null)
													{
														curve.GetEndPoint(0);
														curve.GetEndPoint(1);
													}
													Solid solid = instanceObject as Solid;
													if (solid == null)
													{
														continue;
													}
													foreach (Edge edge in solid.Edges)
													{
														XYZ edgeStart = edge.AsCurve().GetEndPoint(0);
														if (top < edgeStart.Z)
														{
															top = edgeStart.Z;
														}
														if (bottom > edgeStart.Z)
														{
															bottom = edgeStart.Z;
														}
														XYZ edgeEnd = edge.AsCurve().GetEndPoint(1);
														if (top < edgeEnd.Z)
														{
															top = edgeEnd.Z;
														}
														if (bottom > edgeEnd.Z)
														{
															bottom = edgeEnd.Z;
														}
													}
												}
											}
											// The window aperture lies at its lowest Z and stores
											// its highest Z in aperZ, which is written as P2Z.
											XYZ apertureStart = new XYZ(windowStart.X, windowStart.Y, bottom);
											XYZ apertureEnd = new XYZ(windowEnd.X, windowEnd.Y, bottom);
											if (!aperture_exists(apertureStart, apertureEnd, aper1, aper2, aper_num))
											{
												apername[aper_num] = insert.Name;
												aperid[aper_num] = insert.Id.IntegerValue;
												aper1[aper_num] = apertureStart;
												aper2[aper_num] = apertureEnd;
												aperZ[aper_num] = top;
												apertp[aper_num] = 1;
												aper_num++;
											}
											break;
										}
									}
								}
							}
						}
					}
					// GEOM's Count is the number of boxes this room wrote, including
					// wall-thickness boxes for doors.
					XmlNode geomCountNode = xmlDocument.CreateElement("Count");
					geomCountNode.InnerText = (numITEM + 1).ToString();
					geomNode.AppendChild(geomCountNode);
					// FIRELOAD, MASS and CHSIZE are written as 0 for every room.
					XmlNode fireLoadNode = xmlDocument.CreateElement("FIRELOAD");
					fireLoadNode.InnerText = "0";
					roomNode.AppendChild(fireLoadNode);
					XmlNode massNode = xmlDocument.CreateElement("MASS");
					massNode.InnerText = "0";
					roomNode.AppendChild(massNode);
					XmlNode chSizeNode = xmlDocument.CreateElement("CHSIZE");
					chSizeNode.InnerText = "0";
					roomNode.AppendChild(chSizeNode);
				}
				XmlNode roomCountNode = xmlDocument.CreateElement("Count");
				roomCountNode.InnerText = roomNumber.ToString();
				roomListNode.AppendChild(roomCountNode);
				XmlNode apertureListNode = xmlDocument.CreateElement("APERTURELIST");
				floorNode.AppendChild(apertureListNode);
				// Apertures are written after all rooms of the floor, so door and cut apertures
				// can be matched with boxes from every room on it.
				int apertureNumber = 0;
				for (int i = 0; i < aper_num; i++)
				{
					XmlNode apertureNode = xmlDocument.CreateElement("ITEM" + apertureNumber);
					apertureListNode.AppendChild(apertureNode);
					apertureNumber++;
					XmlNode apertureClassNameNode = xmlDocument.CreateElement("CLASSNAME");
					apertureClassNameNode.InnerText = "TAperture";
					apertureNode.AppendChild(apertureClassNameNode);
					// Each aperture takes the next TBox_ID, following every box and aperture
					// numbered so far in the export.
					TBox_ID++;
					XmlNode apertureIdNode = xmlDocument.CreateElement("ID");
					apertureIdNode.InnerText = TBox_ID.ToString();
					apertureNode.AppendChild(apertureIdNode);
					int firstBox = 0;
					int secondBox = 0;
					// Each box on this floor with one edge holding both ends is counted. The first
					// fills firstBox and any later one overwrites secondBox, so with three matches
					// the second slot holds the last; 0 means none, since box IDs start at 1.
					for (int j = 0; j < box_num; j++)
					{
						if (boxLevel[j] != level.Id || (!point_in_segment(aper1[i], box1[j], box2[j]) || !point_in_segment(aper2[i], box1[j], box2[j])) && (!point_in_segment(aper1[i], box2[j], box3[j]) || !point_in_segment(aper2[i], box2[j], box3[j])) && (!point_in_segment(aper1[i], box3[j], box4[j]) || !point_in_segment(aper2[i], box3[j], box4[j])) && (!point_in_segment(aper1[i], box4[j], box1[j]) || !point_in_segment(aper2[i], box4[j], box1[j])))
						{
							continue;
						}
						if (firstBox == 0)
						{
							firstBox = boxID[j];
						}
						else
						{
							secondBox = boxID[j];
						}
					}
					// A door linked to fewer than two boxes is written as type 3; windows and cuts
					// keep their type.
					if ((firstBox == 0 || secondBox == 0) && apertp[i] == 0)
					{
						apertp[i] = 3;
					}
					XmlNode apertureTpNode = xmlDocument.CreateElement("TP");
					apertureTpNode.InnerText = apertp[i].ToString();
					apertureNode.AppendChild(apertureTpNode);
					// Cuts are named by their own ID; other apertures combine the element name,
					// its Revit id and the aperture ID.
					if (apertp[i] == 2)
					{
						XmlNode cutNameNode = xmlDocument.CreateElement("NAME");
						cutNameNode.InnerText = "Проем_" + TBox_ID;
						apertureNode.AppendChild(cutNameNode);
					}
					else
					{
						XmlNode apertureNameNode = xmlDocument.CreateElement("NAME");
						apertureNameNode.InnerText = apername[i] + "_" + aperid[i] + "_" + TBox_ID;
						apertureNode.AppendChild(apertureNameNode);
					}
					// P1 is the first end with its own Z. P2X and P2Y come from the second end,
					// but P2Z comes from aperZ, the opening's top; all values are converted from
					// feet and written with dot decimals.
					XmlNode p1xNode = xmlDocument.CreateElement("P1X");
					p1xNode.InnerText = Math.Round(aper1[i].X / FeetPerMeter, 8).ToString().Replace(",", ".");
					apertureNode.AppendChild(p1xNode);
					XmlNode p1yNode = xmlDocument.CreateElement("P1Y");
					p1yNode.InnerText = Math.Round(aper1[i].Y / FeetPerMeter, 8).ToString().Replace(",", ".");
					apertureNode.AppendChild(p1yNode);
					XmlNode p1zNode = xmlDocument.CreateElement("P1Z");
					p1zNode.InnerText = Math.Round(aper1[i].Z / FeetPerMeter, 8).ToString().Replace(",", ".");
					apertureNode.AppendChild(p1zNode);
					XmlNode p2xNode = xmlDocument.CreateElement("P2X");
					p2xNode.InnerText = Math.Round(aper2[i].X / FeetPerMeter, 8).ToString().Replace(",", ".");
					apertureNode.AppendChild(p2xNode);
					XmlNode p2yNode = xmlDocument.CreateElement("P2Y");
					p2yNode.InnerText = Math.Round(aper2[i].Y / FeetPerMeter, 8).ToString().Replace(",", ".");
					apertureNode.AppendChild(p2yNode);
					XmlNode p2zNode = xmlDocument.CreateElement("P2Z");
					p2zNode.InnerText = Math.Round(aperZ[i] / FeetPerMeter, 8).ToString().Replace(",", ".");
					apertureNode.AppendChild(p2zNode);
					XmlNode box1Node = xmlDocument.CreateElement("BOX1");
					box1Node.InnerText = firstBox.ToString();
					apertureNode.AppendChild(box1Node);
					XmlNode box2Node = xmlDocument.CreateElement("BOX2");
					box2Node.InnerText = secondBox.ToString();
					apertureNode.AppendChild(box2Node);
				}
				XmlNode apertureCountNode = xmlDocument.CreateElement("Count");
				apertureCountNode.InnerText = aper_num.ToString();
				apertureListNode.AppendChild(apertureCountNode);
				// Each floor gets an empty stairway list with Count 0.
				XmlNode floorStairwayListNode = xmlDocument.CreateElement("STAIRWAYLIST");
				floorNode.AppendChild(floorStairwayListNode);
				XmlNode floorStairwayCountNode = xmlDocument.CreateElement("Count");
				floorStairwayCountNode.InnerText = "0";
				floorStairwayListNode.AppendChild(floorStairwayCountNode);
			}
			// Floor Count is the number of levels exported.
			XmlNode floorCountNode = xmlDocument.CreateElement("Count");
			floorCountNode.InnerText = floorNumber.ToString();
			floorListNode.AppendChild(floorCountNode);
			// The building gets an empty STAIRWAYLIST and a Roof node of fixed values: ID -1 and
			// every coordinate 0.
			XmlNode stairwayListNode = xmlDocument.CreateElement("STAIRWAYLIST");
			buildingNode.AppendChild(stairwayListNode);
			XmlNode stairwayCountNode = xmlDocument.CreateElement("Count");
			stairwayCountNode.InnerText = "0";
			stairwayListNode.AppendChild(stairwayCountNode);
			XmlNode roofNode = xmlDocument.CreateElement("Roof");
			buildingNode.AppendChild(roofNode);
			XmlNode roofIdNode = xmlDocument.CreateElement("ID");
			roofIdNode.InnerText = "-1";
			roofNode.AppendChild(roofIdNode);
			XmlNode roofTpNode = xmlDocument.CreateElement("TP");
			roofTpNode.InnerText = "0";
			roofNode.AppendChild(roofTpNode);
			XmlNode roofNameNode = xmlDocument.CreateElement("NAME");
			roofNameNode.InnerText = "Крыша";
			roofNode.AppendChild(roofNameNode);
			XmlNode roofP1xNode = xmlDocument.CreateElement("P1X");
			roofP1xNode.InnerText = "0";
			roofNode.AppendChild(roofP1xNode);
			XmlNode roofP1yNode = xmlDocument.CreateElement("P1Y");
			roofP1yNode.InnerText = "0";
			roofNode.AppendChild(roofP1yNode);
			XmlNode roofP1zNode = xmlDocument.CreateElement("P1Z");
			roofP1zNode.InnerText = "0";
			roofNode.AppendChild(roofP1zNode);
			XmlNode roofP2xNode = xmlDocument.CreateElement("P2X");
			roofP2xNode.InnerText = "0";
			roofNode.AppendChild(roofP2xNode);
			XmlNode roofP2yNode = xmlDocument.CreateElement("P2Y");
			roofP2yNode.InnerText = "0";
			roofNode.AppendChild(roofP2yNode);
			XmlNode roofP2zNode = xmlDocument.CreateElement("P2Z");
			roofP2zNode.InnerText = "0";
			roofNode.AppendChild(roofP2zNode);
			// Saves to the same path, replacing the skeleton written at the start.
			xmlDocument.Save(pathToXml);
		}
	}
}
