// Compile stand-in for Microsoft.Office.Interop.Visio, which no registry serves. Visio is a host
// program created through its CLSID, which Mono refuses, so nothing here runs: these are only the
// interfaces and enums whose members the library calls, with Visio's own enum values.
// C# cannot declare indexed properties, so CellsU and CellsSRC return an indexer.
using System;
using System.Collections;

namespace Microsoft.Office.Interop.Visio
{
    public interface Application
    {
        Documents Documents { get; }
        Window ActiveWindow { get; }
        Page ActivePage { get; }
        void Quit();
    }

    public interface InvisibleApp
    {
        Documents Documents { get; }
        void Quit();
    }

    public interface Documents
    {
        Document Add(string FileName);
        Document OpenEx(string FileName, short Flags);
    }

    public interface Document
    {
        Masters Masters { get; }
        Pages Pages { get; }
        void SaveAs(string FileName);
        void Close();
        void GetThemeNames(VisThemeTypes eThemeType, out Array NameArray);
    }

    public interface Masters : IEnumerable
    {
        Master this[object NameUIDOrIndex] { get; }
        Master get_ItemU(object NameUIDOrIndex);
    }

    public interface Master
    {
        string Name { get; }
    }

    public interface Pages
    {
        Page Add();
    }

    public interface Page
    {
        string Name { get; set; }
        Shape PageSheet { get; }
        void SetTheme(object ColorScheme);
        void ResizeToFitContents();
        Shape Drop(object ObjectToDrop, double xPos, double yPos);
        Shape Import(string FileName);
    }

    public interface Window
    {
        double Zoom { get; set; }
        Selection Selection { get; }
        void DeselectAll();
        void Select(Shape SheetObject, short SelectAction);
    }

    public interface Selection
    {
        void ConnectShapes();
        Shape Group();
    }

    public interface Shape
    {
        string Text { get; set; }
        CellsUIndexer CellsU { get; }
        CellsSRCIndexer CellsSRC { get; }
        Cell get_CellsU(string localeIndependentCellName);
        void Delete();
        void SendToBack();
    }

    public interface CellsUIndexer
    {
        Cell this[string localeIndependentCellName] { get; }
    }

    public interface CellsSRCIndexer
    {
        Cell this[short Section, short Row, short Column] { get; }
    }

    public interface Cell
    {
        string Formula { get; set; }
        string FormulaU { get; set; }
        void GlueTo(Cell CellObject);
    }

    public enum VisOpenSaveArgs
    {
        visOpenDocked = 4,
        visOpenHidden = 64
    }

    public enum VisThemeTypes
    {
        visThemeTypeColor = 1
    }

    public enum VisSectionIndices
    {
        visSectionObject = 1
    }

    public enum VisRowIndices
    {
        visRowPage = 10
    }

    public enum VisCellIndices
    {
        visPageWidth = 0,
        visPageHeight = 1
    }

    public enum VisSelectArgs
    {
        visSelect = 2
    }
}
