/*
 * Attaches a PDFium form-fill environment to a Docnet document reader by writing into its private
 * form-handle field. The reflected members are looked up once, each from the type of the one
 * before it, so one missing member leaves the rest null and Available false. Attach returns an
 * allocated form-fill info block that the caller keeps and later passes to Release. A zero return
 * means nothing was attached and nothing needs releasing.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Readers;

namespace PdfCentral.Core;

/// <summary>
/// Gives a Docnet document reader a PDFium form-fill environment. Docnet has no public
/// form API, so its document wrapper, native pointer and form-handle field are reached
/// by reflection; when any of them can't be found, rendering keeps its own path.
/// </summary>
public static class DocnetFormFix
{
    private const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// The start of every lookup chain: InstanceProperty and FormHandleField are found on this
    /// field's type.
    /// </summary>
    private static readonly FieldInfo? DocWrapperField =
        typeof(DocLib).Assembly.GetType("Docnet.Core.Readers.DocReader")?.GetField("_docWrapper", F);

    private static readonly PropertyInfo? InstanceProperty =
        DocWrapperField?.FieldType.GetProperty("Instance", F);

    private static readonly FieldInfo? FormHandleField =
        DocWrapperField?.FieldType.GetField("_formHandle", F);

    private static readonly PropertyInfo? NativePtrProperty =
        InstanceProperty?.PropertyType.GetProperty("__Instance", F);

    private static readonly MethodInfo? CreateInstanceMethod =
        FormHandleField?.FieldType.GetMethod(
            "__CreateInstance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
            null, new[] { typeof(nint), typeof(bool) }, null);

    /// <summary>True when every reflected member was found.</summary>
    public static bool Available =>
        DocWrapperField is not null && InstanceProperty is not null && FormHandleField is not null
        && NativePtrProperty is not null && CreateInstanceMethod is not null;

    /// <returns>The form-fill info the caller must hand to <see cref="Release"/>, or zero when nothing was attached.</returns>
    public static nint Attach(IDocReader? reader)
    {
        // The field belongs to DocReader, so any other IDocReader implementation returns zero
        // before GetValue could throw on it.
        if (!Available || reader is null || !DocWrapperField!.DeclaringType!.IsInstanceOfType(reader)) return nint.Zero;
        nint infoHandle = nint.Zero, formNative = nint.Zero;
        try
        {
            var doc = DocWrapperField.GetValue(reader);
            // A wrapper that already holds a form handle is left alone, so a second Attach on the
            // same reader creates nothing.
            if (doc is null || FormHandleField!.GetValue(doc) is not null) return nint.Zero;

            var instance = InstanceProperty!.GetValue(doc);
            nint docPtr = instance is null ? nint.Zero : (nint)NativePtrProperty!.GetValue(instance)!;
            // Without a native document pointer there is nothing to start the form environment on.
            if (docPtr == nint.Zero) return nint.Zero;

            infoHandle = native_pdf.form_info_new();
            formNative = native_pdf.form_init(docPtr, infoHandle);
            // The info block is freed here because on this path it never reaches the caller.
            if (formNative == nint.Zero) { Marshal.FreeHGlobal(infoHandle); return nint.Zero; }
            // The native form handle is wrapped and stored in the wrapper's field; from here on,
            // the returned info block belongs to the caller, who passes it to Release.
            FormHandleField.SetValue(doc, CreateInstanceMethod!.Invoke(null, new object[] { formNative, false }));
            return infoHandle;
        }
        catch
        {
            // Attach owns every native resource it created: the form-fill info and any
            // form handle reached before the fault.
            if (formNative != nint.Zero) native_pdf.form_exit(formNative);
            if (infoHandle != nint.Zero) Marshal.FreeHGlobal(infoHandle);
            return nint.Zero;
        }
    }

    /// <summary>Frees the form-fill info returned by <see cref="Attach"/>.</summary>
    public static void Release(nint info)
    {
        // Zero is ignored, so a failed Attach's result can be passed straight in; each nonzero
        // value must be passed once, since it is freed with FreeHGlobal.
        if (info != nint.Zero) Marshal.FreeHGlobal(info);
    }
}
