/*
 * Runs the host program end to end and checks the XML it writes. Convert writes a model text to a
 * temporary file and starts a Windows Forms timer, then calls RevitHost.Program.Main. When the
 * level dialog opens, the timer's handler sets the checkboxes and presses the button, and Convert
 * then loads the XML that Main wrote beside the model. Items and Aperture pick nodes out of that
 * XML with XPath.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GeometryConvert.Tests
{
	/// <summary>
	/// Test parallelization is switched off for the assembly because Convert drives whichever form
	/// is Application.OpenForms[0]. Two conversions running at once could press each other's
	/// dialogs.
	/// </summary>
	public class ConversionTests
	{
		/// <summary>
		/// Read once and shared by the tests that convert the sample; it must be copied to the test
		/// output folder.
		/// </summary>
		private static readonly string Sample = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-model.txt"));

		/// <summary>
		/// Runs the host's entry on the model, unchecks the named levels in the dialog, presses OK,
		/// and loads the XML written beside the model.
		/// </summary>
		private static XmlDocument Convert(string model, params string[] uncheckedLevels)
		{
			// GetTempFileName creates an empty file, which the model then overwrites; the output
			// is looked for at this path plus "_Converted.xml".
			string path = Path.GetTempFileName();
			File.WriteAllText(path, model);
			using (Timer timer = new Timer { Interval = 50 })
			{
				timer.Tick += (sender, e) =>
				{
					// A Windows Forms timer raises Tick only while its thread pumps messages, so
					// it acts during the dialog Main shows; before any form is open it waits for
					// the next 50 ms tick.
					if (Application.OpenForms.Count == 0)
					{
						return;
					}
					// Stopped first so the dialog is set and confirmed exactly once.
					timer.Stop();
					Form form = Application.OpenForms[0];
					// Single throws unless the dialog holds exactly one checked list, and the
					// exception fails the test.
					CheckedListBox levels = form.Controls.OfType<CheckedListBox>().Single();
					for (int i = 0; i < levels.Items.Count; i++)
					{
						// Contains compares the list item with each name by Equals, so an item is
						// unchecked only if it equals one of the given level names; all other
						// items are checked.
						levels.SetItemChecked(i, !uncheckedLevels.Contains(levels.Items[i]));
					}
					// The dialog's only button is clicked, which lets Main carry on and write the
					// file.
					form.Controls.OfType<Button>().Single().PerformClick();
				};
				timer.Start();
				// Main must return 0 for the conversion to count as a success.
				Assert.Equal(0, RevitHost.Program.Main(new[] { path }));
			}
			XmlDocument xml = new XmlDocument();
			xml.Load(path + "_Converted.xml");
			return xml;
		}

		private static XmlNode[] Items(XmlNode list, string className)
		{
			// Gives the child elements of list whose CLASSNAME child equals className, in document
			// order; className goes straight into an XPath literal, so it must not contain an
			// apostrophe.
			return list.SelectNodes("*[CLASSNAME='" + className + "']").Cast<XmlNode>().ToArray();
		}

		private static XmlNode Aperture(XmlDocument xml, string namePrefix)
		{
			// Single requires exactly one aperture anywhere in the file whose NAME starts with the
			// prefix.
			return xml.SelectNodes("//APERTURELIST/*[starts-with(NAME, '" + namePrefix + "')]").Cast<XmlNode>().Single();
		}

		[Fact]
		public void RoomPickFilterAllowsOnlyWholeRooms()
		{
			GeometryConvert.RoomPickFilter filter = new GeometryConvert.RoomPickFilter();
			// Only the category id decides: a room with the OST_Rooms id passes, a wall with
			// another id does not, and no reference is ever allowed.
			Assert.True(filter.AllowElement(new Room { Category = new Category(new ElementId((int)BuiltInCategory.OST_Rooms), "Rooms") }));
			Assert.False(filter.AllowElement(new Wall { Category = new Category(new ElementId(-2000011), "Walls") }));
			Assert.False(filter.AllowReference(new Reference(), new XYZ(0.0, 0.0, 0.0)));
		}

		[Fact]
		public void StartWritesEachLevelWithItsRoomsBoxesAndCounts()
		{
			XmlNode floorList = Convert(Sample).SelectSingleNode("/BUILDING/ROOT/BUILDING/FLOORLIST");
			XmlNode[] floors = Items(floorList, "TFloor");
			Assert.Equal(new[] { "Level_1 1", "Level_2 2" }, floors.Select(f => f["NAME"].InnerText + " " + f["NUMBER"].InnerText));
			Assert.Equal("2", floorList["Count"].InnerText);
			XmlNode[] rooms = Items(floors[0]["ROOMLIST"], "TRoom");
			Assert.Equal(new[] { "101 Office 1", "102 Hall 3" }, rooms.Select(r => r["ID"].InnerText + " " + r["NAME"].InnerText + " " + r["GEOM"]["Count"].InnerText));
			Assert.Equal(3, Items(rooms[1]["GEOM"], "THexagedron").Length);
			Assert.Equal("2", floors[0]["ROOMLIST"]["Count"].InnerText);
			Assert.Equal("5", floors[0]["APERTURELIST"]["Count"].InnerText);
		}

		[Fact]
		public void UncheckedLevelIsNotExported()
		{
			XmlNode floorList = Convert(Sample, "Level_1").SelectSingleNode("//FLOORLIST");
			// With Level_1 unchecked, Level_2 is numbered 1, so floors are numbered in the order
			// they are exported rather than by their place in the model.
			Assert.Equal(new[] { "Level_2 1" }, Items(floorList, "TFloor").Select(f => f["NAME"].InnerText + " " + f["NUMBER"].InnerText));
			Assert.Equal("1", floorList["Count"].InnerText);
		}

		[Fact]
		public void RoomsBecomeBoxes()
		{
			XmlDocument xml = Convert(Sample);
			XmlNode rectangle = Items(xml.SelectSingleNode("//ROOMLIST/*[ID='101']/GEOM"), "THexagedron").Single();
			// Expected coordinates are model values divided by 3.28; for example, 9.75 / 3.28
			// gives 2.97256098.
			Assert.Equal("0.07621951 0.07621951 0 2.97256098 0.07621951 0 2.97256098 2.97256098 0 0.07621951 2.97256098 0", rectangle["DOWNXYZ"].InnerText);
			Assert.Equal("0.07621951 0.07621951 2.74390244 2.97256098 0.07621951 2.74390244 2.97256098 2.97256098 2.74390244 0.07621951 2.97256098 2.74390244", rectangle["UPXYZ"].InnerText);
			// The L-shaped room's first two boxes are its halves, joined by the cut.
			XmlNode[] halves = Items(xml.SelectSingleNode("//ROOMLIST/*[ID='102']/GEOM"), "THexagedron");
			XmlNode cut = xml.SelectNodes("//APERTURELIST/*[TP='2']").Cast<XmlNode>().Single(a => a["BOX2"].InnerText == halves[1]["ID"].InnerText);
			Assert.Equal(halves[0]["ID"].InnerText, cut["BOX1"].InnerText);
			Assert.Equal("Проем_" + cut["ID"].InnerText, cut["NAME"].InnerText);
			// The triangle's third corner is the midpoint of its second and third corners.
			XmlNode triangle = Items(xml.SelectSingleNode("//ROOMLIST/*[ID='103']/GEOM"), "THexagedron").Single();
			Assert.Equal("0.07621951 0.07621951 3.04878049 5.9135508 0.07621951 3.04878049 2.99488515 2.99488515 3.04878049 0.07621951 5.9135508 3.04878049", triangle["DOWNXYZ"].InnerText);
			Assert.Null(xml.SelectSingleNode("//ROOMLIST/*[ID='104']"));
			Assert.Equal("1", xml.SelectSingleNode("//FLOORLIST/ITEM1/ROOMLIST/Count").InnerText);
			// A convex outline of five corners is cut in two; a column's inner loop stays out of the outline.
			xml = Convert("level 1 L 0\nroom 2 1 Chamfered 1 9\n0 0 0\n10 0 0\n10 8 0\n8 10 0\n0 10 0\nroom 3 1 Column 2 9\n20 0 0\n30 0 0\n30 10 0\n20 10 0\nloop\n24 4 0\n24 6 0\n26 6 0\n26 4 0");
			XmlNode[] chamfered = Items(xml.SelectSingleNode("//ROOMLIST/*[ID='2']/GEOM"), "THexagedron");
			XmlNode chamferCut = xml.SelectSingleNode("//APERTURELIST/*[TP='2']");
			// The cut's BOX1 and BOX2 are the chamfered room's two boxes, in the order they
			// appear.
			Assert.Equal(chamfered.Select(b => b["ID"].InnerText), new[] { chamferCut["BOX1"].InnerText, chamferCut["BOX2"].InnerText });
			XmlNode column = Items(xml.SelectSingleNode("//ROOMLIST/*[ID='3']/GEOM"), "THexagedron").Single();
			Assert.Equal("6.09756098 0 0 9.14634146 0 0 9.14634146 3.04878049 0 6.09756098 3.04878049 0", column["DOWNXYZ"].InnerText);
		}

		[Fact]
		public void DoorsBecomeApertures()
		{
			XmlDocument xml = Convert(Sample);
			XmlNode[] hallBoxes = Items(xml.SelectSingleNode("//ROOMLIST/*[ID='102']/GEOM"), "THexagedron");
			XmlNode inner = Aperture(xml, "InnerDoor_201_");
			Assert.Equal("InnerDoor_201_" + inner["ID"].InnerText, inner["NAME"].InnerText);
			Assert.Equal(new[] { "0", "1", hallBoxes[2]["ID"].InnerText }, new[] { inner["TP"].InnerText, inner["BOX1"].InnerText, inner["BOX2"].InnerText });
			// The wall-thickness box is joined to the hall's box on the wall's other face.
			XmlNode farFace = xml.SelectNodes("//APERTURELIST/*[TP='2']").Cast<XmlNode>().Single(a => a["BOX2"].InnerText == hallBoxes[2]["ID"].InnerText);
			Assert.Equal(new[] { "3.125", "3.125", hallBoxes[0]["ID"].InnerText }, new[] { farFace["P1X"].InnerText, farFace["P2X"].InnerText, farFace["BOX1"].InnerText });
			// An outer door has type 3, while the inner door has type 0.
			Assert.Equal("3", Aperture(xml, "OuterDoor_202_")["TP"].InnerText);
			// A door whose type parameter is 0.01 or less is left out; one without it is kept.
			// Wall 6 is drawn with the room on its positive offset side; its door still becomes an exit.
			xml = Convert("level 1 L 0\nwall 5 1 0 0 10 0 0.5\nwall 6 1 0 10 10 10 0.5\nroom 2 1 R 1 9\n0.25 0.25 5\n9.75 0.25 0\n9.75 9.75 6\n0.25 9.75 0\ndoor 3 1 5 Low 1 -0.25 0 2 0.25 7 0.01\ndoor 4 1 5 Plain 5 -0.25 0 6 0.25 7\ndoor 7 1 6 Exit 5 9.75 0 6 10.25 7");
			// Door 3, whose parameter is 0.01, is dropped. Each name ends with its aperture's ID,
			// as the inner door's name does, so Plain gets 3, its cut gets 4 and Exit gets 5; the
			// cut is written straight after its door.
			Assert.Equal(new[] { "3 Plain_4_3", "2 Проем_4", "3 Exit_7_5" }, xml.SelectNodes("//APERTURELIST/*[NAME]").Cast<XmlNode>().Select(n => n["TP"].InnerText + " " + n["NAME"].InnerText));
		}

		[Fact]
		public void WindowBecomesApertureFromBottomToTop()
		{
			XmlNode window = Aperture(Convert(Sample), "Window_203_");
			Assert.Equal(new[] { "1", "0.91463415", "2.97256098", "0.91463415", "1.82926829", "1" }, new[] { "TP", "P1X", "P1Y", "P1Z", "P2Z", "BOX1" }.Select(n => window[n].InnerText));
			// A window whose wall bounds the room as two segments is added once; wall 11 has the room
			// on its positive offset side.
			XmlDocument xml = Convert("level 1 L 0\nwall 11 1 10 0 0 0 0.5\nwall 18 1 10 10 0 10 0.5\nroom 2 1 R 1 9\n0.25 0.25 11\n9.75 0.25 0\n9.75 9.75 18\n5 9.75 18\n0.25 9.75 0\nwindow 3 1 18 W 6 9.75 3 8 10.25 6\nwindow 4 1 11 V 6 -0.25 3 8 0.25 6");
			// V is listed before W even though its id is higher; this matches wall 11 coming
			// before wall 18 in the room's corner rows. W appears once although wall 18 bounds the
			// room in two rows.
			Assert.Equal(new[] { "V_4_2", "W_3_3" }, xml.SelectNodes("//APERTURELIST/*/NAME").Cast<XmlNode>().Select(n => n.InnerText));
		}
	}
}
