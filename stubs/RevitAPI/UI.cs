// Stand-in for Revit's API (Autodesk.Revit.UI, .UI.Selection, .Attributes, .ApplicationServices):
// Revit, a CAD host, cannot run here. It holds only what src/GeometryConvert.cs uses, plus the
// setters the host example needs. Revit's modal task dialog is not rebuilt: it writes to standard
// output.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
	public enum Result
	{
		Failed,
		Succeeded
	}

	public interface IExternalCommand
	{
		Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
	}

	public class ElementSet
	{
	}

	public class UIDocument
	{
		public Document Document { get; set; }
	}

	public class UIApplication
	{
		public UIDocument ActiveUIDocument { get; set; }
	}

	public class ExternalCommandData
	{
		public UIApplication Application { get; set; }
	}

	public class TaskDialog
	{
		private readonly string title;

		public TaskDialog(string title)
		{
			this.title = title;
		}

		public string MainInstruction { get; set; }

		public void Show()
		{
			Show(title, MainInstruction);
		}

		public static void Show(string title, string text)
		{
			Console.WriteLine(title + ": " + text);
		}
	}
}

namespace Autodesk.Revit.UI.Selection
{
	public interface ISelectionFilter
	{
		bool AllowElement(Element elem);

		bool AllowReference(Reference reference, XYZ position);
	}
}

namespace Autodesk.Revit.Attributes
{
	public enum TransactionMode
	{
		Manual
	}

	public enum RegenerationOption
	{
		Manual
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class TransactionAttribute : Attribute
	{
		public TransactionAttribute(TransactionMode mode)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class RegenerationAttribute : Attribute
	{
		public RegenerationAttribute(RegenerationOption option)
		{
		}
	}
}

namespace Autodesk.Revit.ApplicationServices
{
	public class Application
	{
	}
}
