// Stand-in for the Eto platform that Rhino supplies: no platform package is served, so every
// handler interface of Eto.Forms is answered by a property bag. A setter stores its value and,
// when the value changed, raises the widget's matching Changed event as a real platform does;
// modal dialogs, message boxes, file dialogs and context menus hand over to the host.
using System.Reflection;
using Eto;
using Eto.Forms;

namespace Rhino.Runtime;

internal class HeadlessPlatform : Platform
{
    // Actions handed to Application.AsyncInvoke, run by the host on the next idle.
    internal static readonly Queue<Action> AsyncQueue = new Queue<Action>();

    private HeadlessPlatform()
    {
        foreach (Type type in typeof(Widget).Assembly.GetExportedTypes())
            if (type.IsInterface && !type.ContainsGenericParameters && type.Name.EndsWith("Handler"))
                Add(type, () => DispatchProxy.Create(type, typeof(HandlerBag)));
    }

    public override string ID => "Headless";
    public override bool IsDesktop => true;

    internal static void Start()
    {
        if (Application.Instance == null)
            new Application(new HeadlessPlatform()) { UIThreadCheckMode = UIThreadCheckMode.None };
    }

    internal static void RunAsyncQueue()
    {
        while (AsyncQueue.Count > 0)
            AsyncQueue.Dequeue()();
    }

    // Calls the widget's callback for an event, as a platform does when the user acts.
    internal static void Raise(Widget widget, string callbackName, EventArgs e)
    {
        object callback = ((ICallbackSource)widget).Callback;
        MethodInfo method = callback?.GetType().GetMethods().FirstOrDefault(m => m.Name == callbackName
            && m.GetParameters().Length == 2
            && m.GetParameters()[0].ParameterType.IsInstanceOfType(widget)
            && m.GetParameters()[1].ParameterType.IsInstanceOfType(e));
        method?.Invoke(callback, new object[] { widget, e });
    }
}

internal class HandlerBag : DispatchProxy
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    internal bool Closed { get; private set; }

    internal object this[string property] => m_values.TryGetValue(property, out object value) ? value : null;

    private Widget Widget => this["Widget"] as Widget;

    protected override object Invoke(MethodInfo method, object[] args)
    {
        string name = method.Name;
        Type owner = method.DeclaringType;
        if (owner == typeof(Dialog.IHandler) && name == "ShowModal")
        {
            Closed = false;
            StandInHost.ShowModal((Window)Widget);
            return null;
        }
        if (owner == typeof(Window.IHandler) && name == "Close")
        {
            Closed = true;
            return null;
        }
        if (owner == typeof(Application.IHandler) && (name == "Invoke" || name == "AsyncInvoke"))
        {
            if (name == "Invoke")
                ((Action)args[0])();
            else
                HeadlessPlatform.AsyncQueue.Enqueue((Action)args[0]);
            return null;
        }
        if (owner == typeof(MessageBox.IHandler) && name == "ShowDialog")
            return ShowMessageBox();
        if (owner == typeof(CommonDialog.IHandler) && name == "ShowDialog" && Widget is FileDialog)
            return ShowFileDialog();
        if (owner == typeof(ContextMenu.IHandler) && name == "Show")
        {
            ShowContextMenu((ContextMenu)Widget);
            return null;
        }
        // A handler is made with what it holds: a radio button's controller, a font's family.
        if (name == "Create")
            foreach (var (parameter, value) in method.GetParameters().Zip(args))
                m_values[char.ToUpperInvariant(parameter.Name[0]) + parameter.Name.Substring(1)] = value;
        if (name.StartsWith("get_") && args.Length == 0)
            return Get(name.Substring(4), method.ReturnType);
        if (name.StartsWith("set_") && args.Length == 1)
        {
            Set(name.Substring(4), args[0], method.GetParameters()[0].ParameterType);
            return null;
        }
        return Default(method.ReturnType, name, true);
    }

    private object Get(string property, Type type)
    {
        // A grid's selected items are its selected rows of its data.
        if (property == "SelectedItems" && this["DataStore"] is IEnumerable<object> data)
            return ((this["SelectedRows"] as IEnumerable<int>) ?? Array.Empty<int>()).Select(row => data.ElementAtOrDefault(row)).ToList();
        if (m_values.TryGetValue(property, out object value))
            return value;
        value = Default(type, property, true);
        if (type.IsInterface)
            m_values[property] = value;
        return value;
    }

    private void Set(string property, object value, Type type)
    {
        // Text put in place of the selection goes in at the caret, which is always at the end.
        if (property == "SelectedText" && Widget is TextControl text)
        {
            text.Text += value;
            return;
        }
        // A stepper holds its value within whichever of its limits were set.
        if (property == "Value" && Widget is NumericStepper)
            value = Math.Min(Math.Max((double)value, (double)(this["MinValue"] ?? double.MinValue)), (double)(this["MaxValue"] ?? double.MaxValue));
        object old = m_values.TryGetValue(property, out object stored) ? stored : Default(type, property, false);
        m_values[property] = value;
        // A new data store clears a grid's selection.
        if (property == "DataStore" && Widget is Grid)
            m_values.Remove("SelectedRows");
        if (!Equals(old, value) && Widget != null)
            HeadlessPlatform.Raise(Widget, property == "SelectedRows" ? "OnSelectionChanged" : "On" + property + "Changed", EventArgs.Empty);
    }

    // Controls start enabled and visible, text starts empty; a member that returns an interface
    // returns another bag, so an empty collection is an empty bag.
    private static object Default(Type type, string member, bool makeBag)
    {
        if (member == "Enabled" || member == "Visible")
            return true;
        if (type == typeof(string))
            return "";
        if (type == typeof(void))
            return null;
        if (type.IsInterface)
            return makeBag && !type.ContainsGenericParameters ? DispatchProxy.Create(type, typeof(HandlerBag)) : null;
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }

    private DialogResult ShowMessageBox()
    {
        RhinoApp.WriteLine(this["Caption"] + ": " + this["Text"]);
        var buttons = (MessageBoxButtons)(this["Buttons"] ?? MessageBoxButtons.OK);
        if (buttons != MessageBoxButtons.YesNo && buttons != MessageBoxButtons.YesNoCancel)
            return DialogResult.Ok;
        while (true)
        {
            string line = StandInHost.Ask("Yes or no? (y/n):")?.Trim().ToLowerInvariant();
            if (line == null)
                return buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.Cancel;
            if (line == "y" || line == "yes")
                return DialogResult.Yes;
            if (line == "n" || line == "no")
                return DialogResult.No;
        }
    }

    // An empty answer cancels.
    private DialogResult ShowFileDialog()
    {
        string path = StandInHost.Ask((this["Title"] ?? "File name") + " <" + this["FileName"] + ">:")?.Trim();
        if (string.IsNullOrEmpty(path))
            return DialogResult.Cancel;
        m_values["FileName"] = path;
        return DialogResult.Ok;
    }

    // Lists the menu's items, submenus spelled out, and clicks the one whose number is typed.
    private static void ShowContextMenu(ContextMenu menu)
    {
        var items = new List<MenuItem>();
        void List(IEnumerable<MenuItem> level, string path)
        {
            foreach (MenuItem item in level)
            {
                if (item is ButtonMenuItem parent && parent.Items.Count > 0)
                    List(parent.Items, path + item.Text + " > ");
                else
                {
                    items.Add(item);
                    RhinoApp.WriteLine($"{items.Count}. {path}{item.Text}{(item.Enabled ? "" : " (disabled)")}");
                }
            }
        }
        List(menu.Items, "");
        string line = StandInHost.Ask("Menu item:")?.Trim();
        if (int.TryParse(line, out int number) && number >= 1 && number <= items.Count && items[number - 1].Enabled)
            items[number - 1].PerformClick();
    }
}
