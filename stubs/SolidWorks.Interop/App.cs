// Stand-in for the CAD host's interop API (not the real host): the application object, its
// command manager (command groups and tabs, kept so they can be read back; a command click calls
// the item's callback by name on the add-in's callback object), user preferences,
// running-command state, the main frame and the math utility. A start program creates a
// StandInSldWorks and raises the host's notifications through its public Raise* methods.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public partial class SldWorks : ISldWorks
    {
        private readonly List<ModelDoc2> _docs = new List<ModelDoc2>();
        private readonly Dictionary<int, bool> _toggles = new Dictionary<int, bool>();
        private readonly Dictionary<int, int> _integers = new Dictionary<int, int>();
        private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
        private readonly Dictionary<int, CommandManager> _commandManagers = new Dictionary<int, CommandManager>();
        private readonly Dictionary<int, object> _callbacks = new Dictionary<int, object>();
        private readonly MathUtility _math = new MathUtility();
        private readonly Frame _frame = new Frame();
        private int _partCounter;
        private ModelDoc2 _active;

        // Running command (id, name) or none.
        private int _cmdId;
        private string _cmdName = "";
        private bool _cmdActive;

        /// <summary>Known command names, by command id, for GetRunningCommandInfo.</summary>
        private static readonly Dictionary<int, string> CommandNames = new Dictionary<int, string>
        {
            [38] = "Smart Dimension",
        };

        public SldWorks()
        {
            _strings[(int)swUserPreferenceStringValue_e.swDefaultTemplatePart] = "Part.prtdot";
            _toggles[(int)swUserPreferenceToggle_e.swInputDimValOnCreate] = true;
            _toggles[(int)swUserPreferenceToggle_e.swShowErrorsEveryRebuild] = true;
        }

        // ---- documents ----

        public object ActiveDoc => _active;
        public object IActiveDoc2 => _active;

        /// <summary>Creates a new part (any template) and makes it active.</summary>
        public object NewDocument(string TemplateName, int PaperSize, double Width, double Height)
        {
            // Whatever TemplateName names, the document is always a part titled Part1, Part2 and
            // so on, and PaperSize, Width and Height are ignored; the host instead builds the
            // document type its template defines and returns null when it cannot create the
            // document.
            var doc = new PartDoc(this, "Part" + (++_partCounter));
            _docs.Add(doc);
            SetActive(doc);
            RaiseFileNewNotify2(doc, (int)swDocumentTypes_e.swDocPART, TemplateName ?? "");
            return doc;
        }

        public void CloseDoc(string Name)
        {
            var doc = _docs.FirstOrDefault(d => d.GetTitle() == Name);
            if (doc == null) return;
            (doc as PartDoc)?.RaiseDestroyNotify2(0);
            _docs.Remove(doc);
            if (ReferenceEquals(_active, doc)) SetActive(_docs.LastOrDefault());
        }

        public void CloseAllDocuments(bool IncludeUnsaved)
        {
            // IncludeUnsaved is ignored, so every document is closed, each with its DestroyNotify2
            // and any active-document change; on the host, false leaves documents with unsaved
            // changes open.
            foreach (var d in _docs.ToList()) CloseDoc(d.GetTitle());
        }

        public int GetDocumentCount() => _docs.Count;
        public object GetDocuments() => _docs.Cast<object>().ToArray();

        public object ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors)
        {
            var doc = _docs.FirstOrDefault(d => d.GetTitle() == Name);
            Errors = doc == null ? 1 : 0;
            if (doc != null) SetActive(doc);
            return doc;
        }

        private void SetActive(ModelDoc2 doc)
        {
            if (ReferenceEquals(_active, doc)) return;
            _active = doc;
            ActiveDocChangeNotify?.Invoke();
            ActiveModelDocChangeNotify?.Invoke();
        }

        // ---- preferences ----

        public bool GetUserPreferenceToggle(int UserPreferenceValue)
            => _toggles.TryGetValue(UserPreferenceValue, out bool v) && v;
        public void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag) => _toggles[UserPreferenceValue] = OnFlag;
        public int GetUserPreferenceIntegerValue(int UserPreferenceValue)
            => _integers.TryGetValue(UserPreferenceValue, out int v) ? v : 0;
        public bool SetUserPreferenceIntegerValue(int UserPreferenceValue, int Value)
        {
            _integers[UserPreferenceValue] = Value;
            return true;
        }
        public string GetUserPreferenceStringValue(int UserPreferenceValue)
            => _strings.TryGetValue(UserPreferenceValue, out string v) ? v : "";
        public bool SetUserPreferenceStringValue(int UserPreferenceValue, string Value)
        {
            _strings[UserPreferenceValue] = Value;
            return true;
        }

        // ---- commands ----

        /// <summary>The command manager of an add-in cookie (one per cookie).</summary>
        public CommandManager GetCommandManager(int Cookie)
        {
            if (!_commandManagers.TryGetValue(Cookie, out var mgr))
                _commandManagers[Cookie] = mgr = new CommandManager(Cookie);
            return mgr;
        }

        /// <summary>The object whose methods an add-in's command items name as callbacks, by cookie.</summary>
        public bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie)
        {
            _callbacks[Cookie] = AddinCallbacks;
            return AddinCallbacks != null;
        }

        /// <summary>
        /// The user clicks an add-in command: its enable method (when it names one) is asked first,
        /// 0 meaning disabled, then its callback is called by name on the add-in's callback object.
        /// False when no such command, no callback object or the command is disabled.
        /// </summary>
        public bool ClickCommand(int CommandID)
        {
            var (cookie, item) = _commandManagers.Values
                .SelectMany(m => m.Groups.Values.SelectMany(g => g.Items), (m, i) => (m.Cookie, i))
                .FirstOrDefault(c => c.i.CommandId == CommandID);
            if (item == null || !_callbacks.TryGetValue(cookie, out var target) || target == null) return false;
            object Call(string name) => (target.GetType().GetMethod(name, Type.EmptyTypes)
                ?? throw new MissingMethodException(target.GetType().Name, name)).Invoke(target, null);
            if (!string.IsNullOrEmpty(item.EnableMethod) && Convert.ToInt32(Call(item.EnableMethod)) == 0) return false;
            Call(item.CallbackFunction);
            return true;
        }

        /// <summary>True while a command runs (also settable, as on the host).</summary>
        public bool CommandInProgress { get; set; }

        public void GetRunningCommandInfo(out int CommandID, out string Title, out bool IsUiActive)
        {
            CommandID = _cmdActive ? _cmdId : -1;
            Title = _cmdActive ? _cmdName : "";
            IsUiActive = _cmdActive;
        }

        /// <summary>Runs a command: a command that is already running is closed instead.</summary>
        public bool RunCommand(int CommandID, string NewTitle)
        {
            if (_cmdActive && _cmdId == CommandID)
                EndRunningCommand((int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Cancel);
            else
                StartRunningCommand(CommandID, string.IsNullOrEmpty(NewTitle)
                    ? (CommandNames.TryGetValue(CommandID, out var n) ? n : "Command " + CommandID)
                    : NewTitle);
            return true;
        }

        /// <summary>Marks a command as running and raises CommandOpenPreNotify.</summary>
        public void StartRunningCommand(int commandId, string title)
        {
            if (_cmdActive) EndRunningCommand(0);
            CommandOpenPreNotify?.Invoke(commandId, commandId);
            _cmdId = commandId;
            _cmdName = title ?? "";
            _cmdActive = true;
        }

        /// <summary>Ends the running command (if any) and raises CommandCloseNotify.</summary>
        public void EndRunningCommand(int reason)
        {
            if (!_cmdActive) return;
            int id = _cmdId;
            _cmdActive = false;
            _cmdId = 0;
            _cmdName = "";
            CommandCloseNotify?.Invoke(id, reason);
        }

        // ---- misc ----

        public object GetMathUtility() => _math;
        public object IFrameObject() => _frame;
        /// <summary>
        /// A fixed string, unlike the host, which reports its own revision, so code that parses the
        /// version sees no real release here.
        /// </summary>
        public string RevisionNumber() => "0.0.0 (stand-in)";
        public int GetProcessID() => System.Diagnostics.Process.GetCurrentProcess().Id;
        public bool Visible { get; set; } = true;

        // ---- events ----

        public event DSldWorksEvents_OnIdleNotifyEventHandler OnIdleNotify;
        public event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        public event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
        public event DSldWorksEvents_DocumentLoadNotify2EventHandler DocumentLoadNotify2;
        public event DSldWorksEvents_FileOpenNotify2EventHandler FileOpenNotify2;
        public event DSldWorksEvents_FileOpenPostNotifyEventHandler FileOpenPostNotify;
        public event DSldWorksEvents_FileNewNotify2EventHandler FileNewNotify2;
        public event DSldWorksEvents_CommandOpenPreNotifyEventHandler CommandOpenPreNotify;
        public event DSldWorksEvents_CommandCloseNotifyEventHandler CommandCloseNotify;

        /// <summary>Raises the idle notification (a start program's idle loop calls this).</summary>
        public void RaiseIdle() => OnIdleNotify?.Invoke();
        public void RaiseActiveDocChangeNotify() => ActiveDocChangeNotify?.Invoke();
        public void RaiseActiveModelDocChangeNotify() => ActiveModelDocChangeNotify?.Invoke();
        public void RaiseDocumentLoadNotify2(string docTitle, string docPath) => DocumentLoadNotify2?.Invoke(docTitle, docPath);
        public void RaiseFileOpenNotify2(string fileName) => FileOpenNotify2?.Invoke(fileName);
        public void RaiseFileOpenPostNotify(string fileName) => FileOpenPostNotify?.Invoke(fileName);
        private void RaiseFileNewNotify2(object doc, int docType, string template) => FileNewNotify2?.Invoke(doc, docType, template);
    }

    /// <summary>The stand-in application a start program creates and hands to the add-in.</summary>
    public class StandInSldWorks : SldWorks
    {
    }

    public partial class Frame : IFrame
    {
        /// <summary>No real window: the handle is 0.</summary>
        public int GetHWnd() => 0;
        public long GetHWndx64() => 0;
    }

    public partial class CommandManager : ICommandManager
    {
        internal readonly int Cookie;
        private readonly Dictionary<int, CommandGroup> _groups = new Dictionary<int, CommandGroup>();
        private readonly Dictionary<int, int[]> _registry = new Dictionary<int, int[]>();
        private readonly List<CommandTab> _tabs = new List<CommandTab>();
        private int _nextCommandId = 1000;

        internal CommandManager(int cookie) { Cookie = cookie; }

        internal int NextCommandId() => ++_nextCommandId;

        /// <summary>Command groups created so far (read back by start programs).</summary>
        public IReadOnlyDictionary<int, CommandGroup> Groups => _groups;
        public IReadOnlyList<CommandTab> Tabs => _tabs;

        /// <summary>Item ids stored for a group by an earlier activation; false when none.</summary>
        public bool GetGroupDataFromRegistry(int UserID, out object IdList)
        {
            IdList = null;
            if (!_registry.TryGetValue(UserID, out var ids)) return false;
            IdList = ids.ToArray();
            return true;
        }

        internal void StoreGroupData(int userId, int[] ids) => _registry[userId] = ids;

        public CommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position,
            bool IgnorePreviousVersion, ref int Errors)
        {
            if (_groups.ContainsKey(UserID))
            {
                Errors = 1; // already exists
                return null;
            }
            Errors = 0;
            var g = new CommandGroup(this, UserID, Title, ToolTip, Hint);
            _groups[UserID] = g;
            return g;
        }

        public CommandGroup GetCommandGroup(int UserID) => _groups.TryGetValue(UserID, out var g) ? g : null;

        public bool RemoveCommandGroup(int UserID) => _groups.Remove(UserID);
        public int RemoveCommandGroup2(int UserID, bool RuntimeOnly) => _groups.Remove(UserID) ? 0 : 1;

        public CommandTab AddCommandTab(int DocumentType, string Name)
        {
            if (GetCommandTab(DocumentType, Name) != null) return null;
            var t = new CommandTab(DocumentType, Name);
            _tabs.Add(t);
            return t;
        }

        public CommandTab GetCommandTab(int DocumentType, string Name)
            => _tabs.FirstOrDefault(t => t.DocumentType == DocumentType && t.Name == Name);

        public bool RemoveCommandTab(CommandTab Tab) => _tabs.Remove(Tab);
    }

    public partial class CommandGroup : ICommandGroup
    {
        private readonly CommandManager _mgr;

        /// <summary>One command item as added.</summary>
        public class Item
        {
            public string Name, Hint, ToolTip, CallbackFunction, EnableMethod;
            public int Position, ImageListIndex, UserID, MenuTBOption, CommandId;
        }

        private readonly List<Item> _items = new List<Item>();

        internal CommandGroup(CommandManager mgr, int userId, string title, string toolTip, string hint)
        {
            _mgr = mgr;
            UserID = userId;
            Name = title;
            ToolTip = toolTip;
            Hint = hint;
        }

        public int UserID { get; }
        public string Name { get; }
        public string ToolTip { get; }
        public string Hint { get; }
        public object IconList { get; set; }
        public object MainIconList { get; set; }
        public bool HasToolbar { get; set; }
        public bool HasMenu { get; set; }
        public bool Activated { get; private set; }
        public IReadOnlyList<Item> Items => _items;

        /// <summary>Adds an item; returns its index in the group.</summary>
        public int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex,
            string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption)
        {
            if (Activated || string.IsNullOrEmpty(Name)) return -1;
            _items.Add(new Item
            {
                Name = Name, Position = Position, Hint = HintString, ToolTip = ToolTip, ImageListIndex = ImageListIndex,
                CallbackFunction = CallbackFunction, EnableMethod = EnableMethod, UserID = UserID, MenuTBOption = MenuTBOption,
            });
            return _items.Count - 1;
        }

        /// <summary>Gives every item a command id and stores the item ids for the registry lookup.</summary>
        public bool Activate()
        {
            if (Activated) return false;
            foreach (var i in _items) i.CommandId = _mgr.NextCommandId();
            Activated = true;
            _mgr.StoreGroupData(UserID, _items.Select(i => i.UserID).ToArray());
            return true;
        }

        /// <summary>The command id of the item at an index (0 before activation).</summary>
        public int get_CommandID(int Index)
            => Activated && Index >= 0 && Index < _items.Count ? _items[Index].CommandId : 0;
    }

    public partial class CommandTab : ICommandTab
    {
        private readonly List<CommandTabBox> _boxes = new List<CommandTabBox>();

        internal CommandTab(int docType, string name)
        {
            DocumentType = docType;
            Name = name;
        }

        public int DocumentType { get; }
        public string Name { get; }
        public IReadOnlyList<CommandTabBox> Boxes => _boxes;

        public CommandTabBox AddCommandTabBox()
        {
            var b = new CommandTabBox();
            _boxes.Add(b);
            return b;
        }

        public object CommandTabBoxes() => _boxes.Cast<object>().ToArray();
        public int GetCommandTabBoxCount() => _boxes.Count;
        public bool RemoveCommandTabBox(CommandTabBox Box) => _boxes.Remove(Box);
    }

    public partial class CommandTabBox : ICommandTabBox
    {
        private readonly List<(int Id, int TextType)> _commands = new List<(int Id, int TextType)>();

        public IReadOnlyList<(int Id, int TextType)> Commands => _commands;

        /// <summary>Adds command ids with their text display styles (two parallel int arrays).</summary>
        public bool AddCommands(object CommandIDs, object TextTypes)
        {
            if (!(CommandIDs is int[] ids) || !(TextTypes is int[] types) || ids.Length != types.Length) return false;
            for (int i = 0; i < ids.Length; i++) _commands.Add((ids[i], types[i]));
            return true;
        }

        public int GetCommands(out object CommandIDs, out object TextTypes)
        {
            CommandIDs = _commands.Select(c => c.Id).ToArray();
            TextTypes = _commands.Select(c => c.TextType).ToArray();
            return _commands.Count;
        }
    }

    // ---- math ----

    public partial class MathUtility : IMathUtility
    {
        public object CreatePoint(object ArrayDataIn)
        {
            var d = ToArray(ArrayDataIn, 3);
            return d == null ? null : new MathPoint(d);
        }

        public object CreateVector(object ArrayDataIn)
        {
            var d = ToArray(ArrayDataIn, 3);
            return d == null ? null : new MathVector(d);
        }

        public object CreateTransform(object ArrayDataIn)
        {
            var d = ToArray(ArrayDataIn, 16);
            return d == null ? null : new MathTransform(d);
        }

        internal static double[] ToArray(object o, int n)
        {
            double[] d = o as double[] ?? (o as Array)?.Cast<object>().Select(Convert.ToDouble).ToArray();
            if (d == null || d.Length < n) return null;
            return d.Take(n).ToArray();
        }
    }

    /// <summary>
    /// A rigid transform in the host's array layout: rotation rows [0-8] (images of the x, y and z
    /// axes), translation [9-11], scale [12], unused [13-15].
    /// </summary>
    public partial class MathTransform : IMathTransform
    {
        private readonly double[] _d;

        internal MathTransform(double[] data)
        {
            _d = new double[16];
            Array.Copy(data, _d, Math.Min(16, data.Length));
            if (data.Length < 13) _d[12] = 1;
        }

        public object ArrayData => _d.ToArray();

        internal (double x, double y, double z) Apply((double x, double y, double z) p)
        {
            double s = _d[12] == 0 ? 1 : _d[12];
            return (s * (_d[0] * p.x + _d[3] * p.y + _d[6] * p.z) + _d[9],
                    s * (_d[1] * p.x + _d[4] * p.y + _d[7] * p.z) + _d[10],
                    s * (_d[2] * p.x + _d[5] * p.y + _d[8] * p.z) + _d[11]);
        }

        internal (double x, double y, double z) ApplyRotation((double x, double y, double z) v)
            => (_d[0] * v.x + _d[3] * v.y + _d[6] * v.z,
                _d[1] * v.x + _d[4] * v.y + _d[7] * v.z,
                _d[2] * v.x + _d[5] * v.y + _d[8] * v.z);

        /// <summary>The inverse transform (the rotation part is orthonormal).</summary>
        public object Inverse()
        {
            double s = _d[12] == 0 ? 1 : _d[12];
            var r = new double[16];
            // Transpose of the rotation.
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i * 3 + j] = _d[j * 3 + i];
            var t = (x: _d[9], y: _d[10], z: _d[11]);
            r[9] = -(r[0] * t.x + r[3] * t.y + r[6] * t.z) / s;
            r[10] = -(r[1] * t.x + r[4] * t.y + r[7] * t.z) / s;
            r[11] = -(r[2] * t.x + r[5] * t.y + r[8] * t.z) / s;
            r[12] = 1 / s;
            return new MathTransform(r);
        }

        public object Multiply(object TransformObjIn)
        {
            if (!(TransformObjIn is MathTransform o)) return null;
            // this first, then o.
            var r = new double[16];
            for (int i = 0; i < 3; i++)
            {
                var img = o.ApplyRotation((_d[i * 3], _d[i * 3 + 1], _d[i * 3 + 2]));
                r[i * 3] = img.x; r[i * 3 + 1] = img.y; r[i * 3 + 2] = img.z;
            }
            var t = o.Apply((_d[9], _d[10], _d[11]));
            r[9] = t.x; r[10] = t.y; r[11] = t.z;
            // The product's scale is always set to 1, and only o's scale reaches the translation,
            // so combining scaled transforms loses their scale; the host's product keeps it.
            r[12] = 1;
            return new MathTransform(r);
        }
    }

    public partial class MathPoint : IMathPoint
    {
        private readonly double[] _d;
        internal MathPoint(double[] d) { _d = d; }

        public object ArrayData => _d.ToArray();

        public object MultiplyTransform(object TransformObjIn)
        {
            if (!(TransformObjIn is MathTransform t)) return null;
            var p = t.Apply((_d[0], _d[1], _d[2]));
            return new MathPoint(new[] { p.x, p.y, p.z });
        }
    }

    public partial class MathVector : IMathVector
    {
        private readonly double[] _d;
        internal MathVector(double[] d) { _d = d; }

        public object ArrayData => _d.ToArray();
        public double GetLength() => Math.Sqrt(_d[0] * _d[0] + _d[1] * _d[1] + _d[2] * _d[2]);

        public object MultiplyTransform(object TransformObjIn)
        {
            if (!(TransformObjIn is MathTransform t)) return null;
            var v = t.ApplyRotation((_d[0], _d[1], _d[2]));
            return new MathVector(new[] { v.x, v.y, v.z });
        }
    }

    /// <summary>A segment's curve in its sketch's space (as the add-in maps it to model space itself), sampled from the segment.</summary>
    public partial class Curve : ICurve
    {
        private readonly SketchSegment _seg;
        internal Curve(SketchSegment seg) { _seg = seg; }

        /// <summary>Start and end parameters, closed and periodic flags.</summary>
        public bool GetEndParams(out double Start, out double End, out bool IsClosed, out bool IsPeriodic)
        {
            Start = _seg.T0;
            End = _seg.T1;
            IsClosed = _seg.Closed;
            IsPeriodic = _seg.Closed;
            return true;
        }

        /// <summary>Point (x, y, z) at a parameter, then the first derivative when asked for, then the status.</summary>
        public object Evaluate2(double Parameter, int NumDerivs)
        {
            var p = _seg.At(Parameter);
            var r = new List<double> { p.x, p.y, p.z };
            if (NumDerivs > 0)
            {
                // Only a first derivative is ever added, estimated by central differences over a
                // step of a millionth of the parameter range (at least 1e-6); asking for two or
                // more derivatives still gives one here, while the host returns as many as
                // NumDerivs asks for.
                double h = 1e-6 * Math.Max(1, Math.Abs(_seg.T1 - _seg.T0));
                var a = _seg.At(Parameter - h);
                var b = _seg.At(Parameter + h);
                r.Add((b.x - a.x) / (2 * h)); r.Add((b.y - a.y) / (2 * h)); r.Add((b.z - a.z) / (2 * h));
            }
            // Last comes the status, packed as the host does: the double whose low 32 bits are 1 (success).
            r.Add(BitConverter.Int64BitsToDouble(1));
            return r.ToArray();
        }

        public double GetLength3(double StartParam, double EndParam)
        {
            // The length is the sum of 256 chords between sampled points, so on an arc it comes
            // out slightly short of the true length; the host computes the curve's length itself.
            const int n = 256;
            double len = 0;
            var prev = _seg.At(StartParam);
            for (int i = 1; i <= n; i++)
            {
                var q = _seg.At(StartParam + (EndParam - StartParam) * i / n);
                len += Geo.Dist(prev, q);
                prev = q;
            }
            return len;
        }
    }
}
