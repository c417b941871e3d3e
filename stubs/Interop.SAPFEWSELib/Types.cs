// Stand-in for the scripting host's GUI scripting interop: the types that SapguiExtractor names,
// with the members it calls. The host program behind them (a desktop GUI reached through COM)
// can't run here; the classes in Components.cs stand in for its objects.
using System.Collections;

namespace Interop.SAPFEWSELib {

  /// <summary>
  /// Members take the default values 0, 1, 2 and so on in this stub, unlike the scripting API,
  /// whose enum has explicit values with gaps and starts with GuiUnknown at -1, so the same member
  /// has different numbers in the two.
  /// </summary>
  public enum GuiComponentType {
    GuiUnknown,
    GuiComponent,
    GuiVComponent,
    GuiApplication,
    GuiConnection,
    GuiSession,
    GuiSessionInfo,
    GuiMainWindow,
    GuiUserArea,
    GuiContainer,
    GuiSimpleContainer,
    GuiScrollContainer,
    GuiVContainer,
    GuiListContainer,
    GuiSplitterContainer,
    GuiCustomControl,
    GuiLabel,
    GuiTextField,
    GuiCTextField,
    GuiPasswordField,
    GuiOkCodeField,
    GuiComboBox,
    GuiButton,
    GuiRadioButton,
    GuiCheckBox,
    GuiBox,
    GuiTabStrip,
    GuiTab,
    GuiTableControl,
    GuiTableColumn,
    GuiTableRow,
    GuiScrollbar,
    GuiToolbar,
    GuiTitlebar,
    GuiStatusbar,
    GuiStatusPane,
    GuiMenubar,
    GuiMenu,
    GuiCollection
  }

  public interface ISapGenericCollection {
    int Count { get; }
    object ElementAt(int index);
  }

  public interface GuiCollection : ISapGenericCollection, IEnumerable {}

  public interface ISapComponentTarget {
    string Id { get; }
    string Name { get; }
    string Type { get; }
  }

  public interface GuiComponent : ISapComponentTarget {}

  public interface GuiVComponent : GuiComponent {}

  public interface GuiApplication : GuiComponent {
    GuiCollection Children { get; }
  }

  public interface GuiConnection : GuiComponent {
    string Description { get; }
    bool DisabledByServer { get; }
    GuiCollection Children { get; }
    GuiCollection ChildrenForNWBC { get; }
  }

  public interface ISapSessionTarget {
    GuiSessionInfo Info { get; }
    GuiFrameWindow ActiveWindow { get; }
    GuiComponent FindById(string id, bool raise);
  }

  public interface GuiSession : GuiComponent, ISapSessionTarget {
    GuiCollection Children { get; }
    sbyte Busy { get; }
    object RunGuidedScript(string text, out object executionInfo, bool promptUser, bool executeAsFunction, object parameters);
    string GetObjectTreeCompressed(string rootId, string[] properties, string[] excludedTypes);
  }

  public interface GuiFrameWindow : GuiVComponent {
    string Text { get; }
    int Handle { get; }
    GuiComponent FindByNameEx(string name, int type);
  }

  public interface GuiMainWindow : GuiFrameWindow {}

  public interface ISapCustomControlTarget : ISapComponentTarget {
    GuiCollection Children { get; }
  }

  public interface ISapCustomContainerTarget {
    GuiComponent FindById(string id, bool raise);
  }

  public interface GuiTextField : GuiVComponent {
    string Text { get; }
  }

  public interface GuiCTextField : GuiVComponent {
    string Text { get; }
  }

  public interface GuiLabel : GuiVComponent {
    string Text { get; }
  }

  public interface GuiButton : GuiVComponent {
    string Text { get; }
  }

  public interface GuiTab : GuiVComponent {
    string Text { get; }
  }

  public interface GuiBox : GuiVComponent {
    string Text { get; }
  }

  public interface GuiTitlebar : GuiVComponent {
    string Text { get; }
  }

  public interface GuiStatusPane : GuiVComponent {
    string Text { get; }
  }

  public interface GuiComboBox : GuiVComponent {
    string Key { get; }
  }

  public interface GuiCheckBox : GuiVComponent {
    bool Selected { get; }
  }

  public interface GuiRadioButton : GuiVComponent {
    bool Selected { get; }
  }

  public interface GuiShell : GuiVComponent {
    string Text { get; }
    string SubType { get; }
  }

  public interface ISapGridViewTarget {
    object ColumnOrder { get; }
    string SelectedRows { get; }
    object SelectedColumns { get; }
    object SelectedCells { get; }
    string SelectionMode { get; }
    int CurrentCellRow { get; }
    string CurrentCellColumn { get; }
    int FirstVisibleRow { get; }
    int VisibleRowCount { get; }
    string GetCellValue(int row, string column);
  }

  public interface GuiGridView : GuiShell, ISapGridViewTarget {}

  public interface ISapTreeTarget {
    int GetTreeType();
    object GetSelectedNodes();
    string GetFocusedNodeKey();
    object GetColumnNames();
    int GetListTreeNodeItemCount(string nodeKey);
    int GetItemType(string nodeKey, string itemName);
    string GetItemText(string nodeKey, string itemName);
    string GetAbapImage(string nodeKey, string itemName);
    bool GetCheckBoxState(string nodeKey, string itemName);
  }

  public interface GuiTree : GuiShell, ISapTreeTarget {}

  public interface ISapTableControlTarget : ISapComponentTarget {
    GuiCollection Columns { get; }
    GuiCollection Rows { get; }
    GuiVComponent GetCell(int row, int column);
  }

  public interface GuiTableControl : GuiVComponent, ISapTableControlTarget {
    string Text { get; }
  }

  public interface ISapTableColumnTarget {
    int Count { get; }
    GuiVComponent ElementAt(int row);
  }

  public interface GuiTableColumn : ISapTableColumnTarget {
    bool Selected { get; }
  }

  public interface GuiTableRow {
    bool Selected { get; }
    int Length { get; }
    GuiVComponent ElementAt(int column);
  }
}
