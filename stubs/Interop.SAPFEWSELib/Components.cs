// Stand-in for the scripting host's GUI scripting interop: plain objects in place of the host's
// application, connections, sessions, windows and controls. The host's side builds a screen from
// them (constructors, settable state, Add); SapguiExtractor reads it through the types in Types.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Interop.SAPFEWSELib {

  public class GuiCollectionClass : GuiCollection {
    private readonly List<object> _items;

    public GuiCollectionClass(params object[] items) {
      _items = new List<object>(items);
    }

    public int Count {
      get { return _items.Count; }
    }

    public object ElementAt(int index) {
      return _items[index];
    }

    public IEnumerator GetEnumerator() {
      return _items.GetEnumerator();
    }
  }

  public class GuiComponentClass : GuiComponent {
    public GuiComponentClass(string type, string idPart, string name) {
      Type = type;
      IdPart = idPart;
      Name = name;
    }

    /// <summary>
    /// The parent's id, '/' and the own part, e.g. /app/con[0]/ses[0]/wnd[0]/usr/txtNAME.
    /// </summary>
    public string Id {
      get { return (Parent != null ? Parent.Id : "") + "/" + IdPart; }
    }

    public string Name { get; private set; }
    public string Type { get; private set; }
    internal string IdPart { get; private set; }
    internal GuiContainerClass Parent { get; set; }
  }

  public class GuiContainerClass : GuiComponentClass {
    private readonly List<GuiComponentClass> _children = new List<GuiComponentClass>();

    public GuiContainerClass(string type, string idPart, string name) : base(type, idPart, name) {}

    public GuiCollection Children {
      get { return new GuiCollectionClass(_children.ToArray()); }
    }

    public T Add<T>(T child) where T : GuiComponentClass {
      child.Parent = this;
      _children.Add(child);
      return child;
    }

    /// <summary>
    /// Resolves a path relative to this container, e.g. wnd[0]/usr/txtNAME.
    /// </summary>
    public GuiComponent FindById(string id, bool raise) {
      GuiComponentClass found = this;
      foreach (var part in id.Split('/')) {
        var container = found as GuiContainerClass;
        found = container != null ? container._children.FirstOrDefault(c => c.IdPart == part) : null;
      }
      if (found == null && raise)
        throw new COMException("The control could not be found by id: " + id);
      return found;
    }

    internal IEnumerable<GuiComponentClass> Descendants() {
      return _children.SelectMany(c => new[] {c}.Concat(c is GuiContainerClass ? ((GuiContainerClass) c).Descendants() : new GuiComponentClass[0]));
    }
  }

  public class GuiApplicationClass : GuiContainerClass, GuiApplication {
    private readonly string _oneTimeKey;

    public GuiApplicationClass(string oneTimeKey = null) : base("GuiApplication", "app", "app") {
      _oneTimeKey = oneTimeKey;
    }

    public GuiApplication GetScriptingEngine() {
      return this;
    }

    public GuiApplication GetScriptingEngineSecure(string oneTimeKey) {
      if (_oneTimeKey == null || oneTimeKey != _oneTimeKey)
        throw new UnauthorizedAccessException("The one-time key is not accepted.");
      return this;
    }
  }

  public class GuiConnectionClass : GuiContainerClass, GuiConnection {
    public GuiConnectionClass(int index, string description) : base("GuiConnection", "con[" + index + "]", "con") {
      Description = description;
    }

    public string Description { get; private set; }
    public bool DisabledByServer { get; set; }

    public GuiCollection ChildrenForNWBC {
      get { return Children; }
    }
  }

  public class GuiSessionInfo {
    public string Program { get; set; }
    public int ScreenNumber { get; set; }
  }

  public class GuiSessionClass : GuiContainerClass, GuiSession {
    public GuiSessionClass(int index) : base("GuiSession", "ses[" + index + "]", "ses") {
      Info = new GuiSessionInfo();
    }

    public GuiSessionInfo Info { get; private set; }
    public sbyte Busy { get; set; }

    /// <summary>
    /// The window opened last.
    /// </summary>
    public GuiFrameWindow ActiveWindow {
      get { return Children.OfType<GuiFrameWindow>().LastOrDefault(); }
    }

    public string ScriptText { get; private set; }
    public bool ScriptPromptUser { get; private set; }
    public bool ScriptExecuteAsFunction { get; private set; }
    public object ScriptParameters { get; private set; }

    /// <summary>
    /// Runs no script: keeps what it was given and hands the parameters back, as a script that
    /// returns its input would.
    /// </summary>
    public object RunGuidedScript(string text, out object executionInfo, bool promptUser, bool executeAsFunction, object parameters) {
      ScriptText = text;
      ScriptPromptUser = promptUser;
      ScriptExecuteAsFunction = executeAsFunction;
      ScriptParameters = parameters;
      executionInfo = "script of " + text.Length + " characters; promptUser=" + promptUser + "; executeAsFunction=" + executeAsFunction
                      + "; parameters=" + parameters;
      return parameters;
    }

    /// <summary>
    /// The element at rootId and its descendants as JSON, each with those of the properties that
    /// it has; elements of an excluded type are left out with all below them.
    /// </summary>
    public string GetObjectTreeCompressed(string rootId, string[] properties, string[] excludedTypes) {
      return JsonSerializer.Serialize(ObjectTree((GuiComponentClass) FindById(rootId, true), properties, excludedTypes));
    }

    private static Dictionary<string, object> ObjectTree(GuiComponentClass element, string[] properties, string[] excludedTypes) {
      var node = new Dictionary<string, object>();
      foreach (var name in properties) {
        var property = element.GetType().GetProperty(name);
        if (property != null)
          node[name] = property.GetValue(element);
      }
      var container = element as GuiContainerClass;
      if (container != null)
        node["children"] = container.Children.Cast<GuiComponentClass>().Where(c => !excludedTypes.Contains(c.Type))
                                    .Select(c => ObjectTree(c, properties, excludedTypes)).ToList();
      return node;
    }
  }

  public class GuiMainWindowClass : GuiContainerClass, GuiMainWindow {
    public GuiMainWindowClass(int index, string text, int handle) : base("GuiMainWindow", "wnd[" + index + "]", "wnd") {
      Text = text;
      Handle = handle;
    }

    public string Text { get; set; }
    public int Handle { get; set; }

    /// <summary>
    /// The descendant with that name and GuiComponentType, else null.
    /// </summary>
    public GuiComponent FindByNameEx(string name, int type) {
      // typeName comes from this stub's GuiComponentType numbering, which differs from the
      // scripting API's, so FindByNameEx here matches only numbers cast from this stub's enum.
      var typeName = ((GuiComponentType) type).ToString();
      return Descendants().FirstOrDefault(c => c.Name == name && c.Type == typeName);
    }
  }

  public class GuiCustomControlClass : GuiContainerClass, ISapCustomControlTarget {
    public GuiCustomControlClass(string name) : base("GuiCustomControl", "cntl" + name, name) {}
  }

  public class GuiContainerShellClass : GuiContainerClass, ISapCustomContainerTarget {
    public GuiContainerShellClass() : base("GuiContainerShell", "shellcont", "shellcont") {}
  }

  public class GuiTextComponentClass : GuiComponentClass {
    public GuiTextComponentClass(string type, string idPart, string name, string text) : base(type, idPart, name) {
      Text = text;
    }

    public string Text { get; set; }
  }

  public class GuiTextFieldClass : GuiTextComponentClass, GuiTextField {
    public GuiTextFieldClass(string name, string text) : base("GuiTextField", "txt" + name, name, text) {}
  }

  public class GuiCTextFieldClass : GuiTextComponentClass, GuiCTextField {
    public GuiCTextFieldClass(string name, string text) : base("GuiCTextField", "ctxt" + name, name, text) {}
  }

  public class GuiButtonClass : GuiTextComponentClass, GuiButton {
    public GuiButtonClass(string name, string text) : base("GuiButton", "btn" + name, name, text) {}
  }

  public class GuiComboBoxClass : GuiComponentClass, GuiComboBox {
    public GuiComboBoxClass(string name, string key) : base("GuiComboBox", "cmb" + name, name) {
      Key = key;
    }

    public string Key { get; set; }
  }

  public class GuiCheckBoxClass : GuiComponentClass, GuiCheckBox {
    public GuiCheckBoxClass(string name, bool selected) : base("GuiCheckBox", "chk" + name, name) {
      Selected = selected;
    }

    public bool Selected { get; set; }
  }

  public class GuiShellClass : GuiTextComponentClass, GuiShell {
    public GuiShellClass(string subType) : base("GuiShell", "shell", "shell", "") {
      SubType = subType;
    }

    public string SubType { get; private set; }
  }

  /// <summary>
  /// A grid of rows of cell values, addressed by row number and column name.
  /// </summary>
  public class GuiGridViewClass : GuiShellClass, GuiGridView {
    private readonly string[] _columns;
    private readonly List<string[]> _rows = new List<string[]>();

    public GuiGridViewClass(params string[] columns) : base("GridView") {
      _columns = columns;
      CurrentCellRow = -1;
    }

    public void AddRow(params string[] values) {
      _rows.Add(values);
    }

    public object ColumnOrder {
      get { return new GuiCollectionClass(_columns); }
    }

    /// <summary>
    /// Rows and inclusive ranges, e.g. "1,3-5".
    /// </summary>
    public string SelectedRows { get; set; }
    public object SelectedColumns { get; set; }
    /// <summary>
    /// A collection of "row,column" strings.
    /// </summary>
    public object SelectedCells { get; set; }
    public string SelectionMode { get; set; }
    public int CurrentCellRow { get; set; }
    public string CurrentCellColumn { get; set; }
    public int FirstVisibleRow { get; set; }
    public int VisibleRowCount { get; set; }

    public string GetCellValue(int row, string column) {
      var index = Array.IndexOf(_columns, column);
      if (row < 0 || row >= _rows.Count || index < 0)
        throw new COMException("Invalid cell: " + row + "," + column);
      return _rows[row][index];
    }
  }

  /// <summary>
  /// A tree of nodes by key, each with items by column name (column tree) or item number from 1
  /// (list tree).
  /// </summary>
  public class GuiTreeClass : GuiShellClass, GuiTree {
    private class Item {
      public int _type;
      public string _text;
      public string _image;
      public bool _checked;
    }

    private readonly int _treeType;
    private readonly string[] _columnNames;
    private readonly Dictionary<string, Dictionary<string, Item>> _nodes = new Dictionary<string, Dictionary<string, Item>>();
    private readonly List<string> _selectedNodes = new List<string>();

    /// <param name="treeType">0 simple, 1 list, 2 column tree</param>
    public GuiTreeClass(int treeType, params string[] columnNames) : base("Tree") {
      _treeType = treeType;
      _columnNames = columnNames;
    }

    public string FocusedNodeKey { get; set; }

    /// <param name="itemType">0 hierarchy, 1 image, 2 text, 3 check box, 4 button, 5 link</param>
    public void AddItem(string nodeKey, string itemName, int itemType, string text, string image = null, bool checkBoxState = false) {
      if (!_nodes.ContainsKey(nodeKey))
        _nodes[nodeKey] = new Dictionary<string, Item>();
      _nodes[nodeKey][itemName] = new Item {_type = itemType, _text = text, _image = image, _checked = checkBoxState};
    }

    public void SelectNode(string nodeKey) {
      _selectedNodes.Add(nodeKey);
    }

    public int GetTreeType() {
      return _treeType;
    }

    public object GetSelectedNodes() {
      return new GuiCollectionClass(_selectedNodes.ToArray());
    }

    public string GetFocusedNodeKey() {
      return FocusedNodeKey;
    }

    public object GetColumnNames() {
      return new GuiCollectionClass(_columnNames);
    }

    public int GetListTreeNodeItemCount(string nodeKey) {
      return _nodes[nodeKey].Count;
    }

    public int GetItemType(string nodeKey, string itemName) {
      return _nodes[nodeKey][itemName]._type;
    }

    public string GetItemText(string nodeKey, string itemName) {
      return _nodes[nodeKey][itemName]._text;
    }

    public string GetAbapImage(string nodeKey, string itemName) {
      return _nodes[nodeKey][itemName]._image;
    }

    public bool GetCheckBoxState(string nodeKey, string itemName) {
      return _nodes[nodeKey][itemName]._checked;
    }
  }

  /// <summary>
  /// A table of columns of cells. Rows hold the cells of the visible columns only; GetCell of a
  /// hidden column throws.
  /// </summary>
  public class GuiTableControlClass : GuiComponentClass, GuiTableControl {
    private readonly List<GuiTableColumnClass> _columns = new List<GuiTableColumnClass>();
    private readonly List<GuiTableRowClass> _rows = new List<GuiTableRowClass>();

    public GuiTableControlClass(string name) : base("GuiTableControl", "tbl" + name, name) {}

    public string Text { get; set; }

    public GuiCollection Columns {
      get { return new GuiCollectionClass(_columns.ToArray()); }
    }

    public GuiCollection Rows {
      get { return new GuiCollectionClass(_rows.ToArray()); }
    }

    /// <summary>
    /// Adds a column with one cell per row; rows are added as needed.
    /// </summary>
    public GuiTableColumnClass AddColumn(params GuiVComponent[] cells) {
      var column = new GuiTableColumnClass(cells);
      _columns.Add(column);
      while (_rows.Count < cells.Length)
        _rows.Add(new GuiTableRowClass(this, _rows.Count));
      return column;
    }

    public GuiVComponent GetCell(int row, int column) {
      if (!_columns[column].Visible)
        throw new COMException("The column is hidden.");
      return _columns[column].ElementAt(row);
    }

    internal List<GuiVComponent> VisibleCells(int row) {
      return _columns.Where(c => c.Visible).Select(c => c.ElementAt(row)).ToList();
    }
  }

  public class GuiTableColumnClass : GuiTableColumn {
    private readonly GuiVComponent[] _cells;

    public GuiTableColumnClass(GuiVComponent[] cells) {
      _cells = cells;
      Visible = true;
    }

    public bool Selected { get; set; }
    public bool Visible { get; set; }

    public int Count {
      get { return _cells.Length; }
    }

    public GuiVComponent ElementAt(int row) {
      return _cells[row];
    }
  }

  public class GuiTableRowClass : GuiTableRow {
    private readonly GuiTableControlClass _table;
    private readonly int _index;

    public GuiTableRowClass(GuiTableControlClass table, int index) {
      _table = table;
      _index = index;
    }

    public bool Selected { get; set; }

    public int Length {
      get { return _table.VisibleCells(_index).Count; }
    }

    public GuiVComponent ElementAt(int column) {
      return _table.VisibleCells(_index)[column];
    }
  }
}
