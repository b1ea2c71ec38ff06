/*
 * Declares a COM interface for reading and setting codec properties, each identified by a GUID.
 * With PreserveSig, every method returns the native HRESULT as an int rather than throwing, so
 * callers must check it: a negative value means failure.
 */
using System;
using System.Runtime.InteropServices;

namespace PelmeRen.Media.Codecs
{
    /// <summary>
    /// ComImport with an IUnknown-based layout binds methods by declaration order, so reordering
    /// members breaks the native calls.
    /// </summary>
    [ComImport]
    [Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICodecApi
    {
        [PreserveSig]
        int IsSupported([In] ref Guid api);

        [PreserveSig]
        int IsModifiable([In] ref Guid api);

        [PreserveSig]
        int GetParameterRange([In] ref Guid api,
            [Out, MarshalAs(UnmanagedType.Struct)] out object valueMin,
            [Out, MarshalAs(UnmanagedType.Struct)] out object valueMax,
            [Out, MarshalAs(UnmanagedType.Struct)] out object steppingDelta);

        /// <summary>
        /// Gives back a raw native pointer plus an element count, not marshalled values.
        /// </summary>
        [PreserveSig]
        int GetParameterValues([In] ref Guid api, [Out] out nint values, [Out] out uint valuesCount);

        [PreserveSig]
        int GetDefaultValue([In] ref Guid api, [Out, MarshalAs(UnmanagedType.Struct)] out object value);

        [PreserveSig]
        int GetValue([In] ref Guid api, [Out, MarshalAs(UnmanagedType.Struct)] out object value);

        /// <summary>
        /// Properties cross as VARIANTs marshalled to object.
        /// </summary>
        [PreserveSig]
        int SetValue([In] ref Guid api, [In, MarshalAs(UnmanagedType.Struct)] ref object value);
    }
}
