using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;

// The type-inference helper that the Razor compiler emits beside CompareOffersDialog: each generic
// FluentIcon in its table gets one CreateFluentIcon_N method, which infers TValue from the icon.
namespace __Blazor.dorsaZo.Web.UI.Components.CompareOffersDialog;

internal static class TypeInference
{
    /// <summary>
    /// The wrappers differ only in which parameter they set. Most pass a nullable Color as Color,
    /// while _6, _8 and _10 pass a CSS string as Style.
    /// </summary>
    public static void CreateFluentIcon_0<TValue>(RenderTreeBuilder b, int seq, int s0, TValue value, int s1, Color? arg)
        where TValue : Icon, new() => Create(b, seq, s0, value, s1, "Color", arg);

    public static void CreateFluentIcon_1<TValue>(RenderTreeBuilder b, int seq, int s0, TValue value, int s1, Color? arg)
        where TValue : Icon, new() => Create(b, seq, s0, value, s1, "Color", arg);

    public static void CreateFluentIcon_2<TValue>(RenderTreeBuilder b, int seq, int s0, TValue value, int s1, Color? arg)
        where TValue : Icon, new() => Create(b, seq, s0, value, s1, "Color", arg);

    public static void CreateFluentIcon_3<TValue>(RenderTreeBuilder b, int seq, int s0, TValue value, int s1, Color? arg)
        where TValue : Icon, new() => Create(b, seq, s0, value, s1, "Color", arg);

    public static void CreateFluentIcon_4<TValue>(RenderTreeBuilder b, int seq, int s0, TValue value, int s1, Color? arg)
        where TValue : Icon, new() => Create(b, seq, s0, value, s1, "Color", arg);

    public static void CreateFluentIcon_5<TValue>(RenderTreeBuilder b, int seq, int s0, TValue value, int s1, Color? arg)
        where TValue : Icon, new() => Create(b, seq, s0, value, s1, "Color", arg);

    public static void CreateFluentIcon_6<TValue>(RenderTreeBuilder b, int seq, int s0, TValue value, int s1, string arg)
        where TValue : Icon, new() => Create(b, seq, s0, value, s1, "Style", arg);

    public static void CreateFluentIcon_7<TValue>(RenderTreeBuilder b, int seq, int s0, TValue value, int s1, Color? arg)
        where TValue : Icon, new() => Create(b, seq, s0, value, s1, "Color", arg);

    public static void CreateFluentIcon_8<TValue>(RenderTreeBuilder b, int seq, int s0, TValue value, int s1, string arg)
        where TValue : Icon, new() => Create(b, seq, s0, value, s1, "Style", arg);

    public static void CreateFluentIcon_9<TValue>(RenderTreeBuilder b, int seq, int s0, TValue value, int s1, Color? arg)
        where TValue : Icon, new() => Create(b, seq, s0, value, s1, "Color", arg);

    public static void CreateFluentIcon_10<TValue>(RenderTreeBuilder b, int seq, int s0, TValue value, int s1, string arg)
        where TValue : Icon, new() => Create(b, seq, s0, value, s1, "Style", arg);

    public static void CreateFluentIcon_11<TValue>(RenderTreeBuilder b, int seq, int s0, TValue value, int s1, Color? arg)
        where TValue : Icon, new() => Create(b, seq, s0, value, s1, "Color", arg);

    /// <summary>
    /// arg is boxed to object? here, so only the wrapper signatures check that Color receives a
    /// Color? and Style receives a string.
    /// </summary>
    private static void Create<TValue>(RenderTreeBuilder b, int seq, int s0, TValue value, int s1, string name, object? arg)
        where TValue : Icon, new()
    {
        // seq, s0 and s1 are the caller's literals. The icon opens at seq, Value is set at s0 and
        // the extra parameter at s1. For example, CreateFluentIcon_0 is called with 25, 26 and 27.
        b.OpenComponent<FluentIcon<TValue>>(seq);
        b.AddComponentParameter(s0, "Value", value);
        b.AddComponentParameter(s1, name, arg);
        b.CloseComponent();
    }
}
