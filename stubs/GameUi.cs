// Stand-in for the game's part-menu API: the KSPField/KSPEvent/KSPAction/KSPAddon attributes,
// the UI controls, and the Fields/Events/Actions lists a PartModule builds from them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName;
    public string guiUnits = "";
    public string guiFormat = "";
    public string groupName;
    public string groupDisplayName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public bool guiActiveEditor;
    public bool guiActiveUnfocused;
    public bool externalToEVAOnly = true;
    public float unfocusedRange;
    public string guiName;
    public string groupName;
    public string groupDisplayName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;

    public KSPAction(string guiName) { this.guiName = guiName; }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    /// <summary>
    /// Only Instantly is defined here; the game's Startup enum also names scenes such as the main
    /// menu, flight and the editor.
    /// </summary>
    public enum Startup { Instantly }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[Flags]
public enum UI_Scene { None = 0, Flight = 1, Editor = 2, All = 3 }

[AttributeUsage(AttributeTargets.Field)]
public abstract class UI_Control : Attribute
{
    public UI_Scene scene = UI_Scene.All;
}

public class UI_Toggle : UI_Control
{
    public string enabledText = "True";
    public string disabledText = "False";
}

public class UI_FloatRange : UI_Control
{
    public float minValue;
    public float maxValue = 1f;
    public float stepIncrement = 0.1f;
}

public class UI_ChooseOption : UI_Control
{
    public string[] options;
    public string[] display;
}

public class BasePAWGroup
{
    public string name;
    public string displayName;
    public bool startCollapsed;

    public BasePAWGroup(string name, string displayName, bool startCollapsed)
    {
        this.name = name;
        this.displayName = displayName;
        this.startCollapsed = startCollapsed;
    }
}

public class BaseField
{
    readonly FieldInfo info;
    readonly object host;

    public BaseField(FieldInfo info, object host, KSPField a)
    {
        this.info = info;
        this.host = host;
        attribute = a;
        guiActive = a.guiActive;
        guiActiveEditor = a.guiActiveEditor;
        guiName = a.guiName ?? info.Name;
        // Groups are always built with startCollapsed false here, since this KSPField has no
        // setting for it; the game's attribute carries a groupStartCollapsed setting.
        group = new BasePAWGroup(a.groupName, a.groupDisplayName, false);
        var ui = info.GetCustomAttribute<UI_Control>();
        // Each scene gets its own copy of the control, as the game keeps one per scene.
        if (ui != null && (ui.scene & UI_Scene.Editor) != 0) uiControlEditor = (UI_Control)Clone(ui);
        if (ui != null && (ui.scene & UI_Scene.Flight) != 0) uiControlFlight = (UI_Control)Clone(ui);
    }

    static object Clone(object o) => typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);

    public KSPField attribute { get; }
    public string name => info.Name;
    public Type FieldType => info.FieldType;
    public string guiName;
    public bool guiActive;
    public bool guiActiveEditor;
    public BasePAWGroup group;
    public UI_Control uiControlEditor;
    public UI_Control uiControlFlight;

    public event Action<object> OnValueModified;

    public object GetValue() => info.GetValue(host);

    /// <summary>Sets the value; a change made from the menu also fires OnValueModified.</summary>
    public void SetValue(object value, bool fromMenu)
    {
        info.SetValue(host, value);
        if (fromMenu) OnValueModified?.Invoke(value);
    }
}

public class BaseEvent
{
    readonly Action call;

    public BaseEvent(string name, Action call, KSPEvent a)
    {
        this.name = name;
        this.call = call;
        guiName = a.guiName ?? name;
        guiActive = a.guiActive;
        guiActiveEditor = a.guiActiveEditor;
        group = new BasePAWGroup(a.groupName, a.groupDisplayName, false);
    }

    public string name;
    public string guiName;
    public bool guiActive;
    public bool guiActiveEditor;
    public BasePAWGroup group;

    public void Invoke() => call();
}

public class KSPActionParam
{
}

public class BaseAction
{
    readonly Action<KSPActionParam> call;

    public BaseAction(string name, string guiName, Action<KSPActionParam> call)
    {
        this.name = name;
        this.guiName = guiName;
        this.call = call;
    }

    public string name;
    public string guiName;
    public bool active = true;

    public void Invoke(KSPActionParam p) => call(p);
}

/// <summary>A list with a by-name indexer that gives null when the name is absent.</summary>
public class NamedList<T> : IEnumerable<T>
{
    readonly List<T> items = new List<T>();
    readonly Func<T, string> key;

    public NamedList(Func<T, string> key) { this.key = key; }

    public void Add(T item) => items.Add(item);
    public T this[string name] => items.Find(i => key(i) == name);
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}

public class BaseFieldList : NamedList<BaseField>
{
    public BaseFieldList() : base(f => f.name) { }
}

public class BaseEventList : NamedList<BaseEvent>
{
    public BaseEventList() : base(e => e.name) { }
}

public class BaseActionList : NamedList<BaseAction>
{
    public BaseActionList() : base(a => a.name) { }
}
