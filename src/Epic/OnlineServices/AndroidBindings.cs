/*
 * Declares the native EOS_Initialize entry point, which takes marshaled
 * AndroidInitializeOptionsInternal by reference and returns a Result.
 */
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices;

using System.Runtime.InteropServices;

public static class AndroidBindings
{
     [DllImport("EOSSDK-Win64-Shipping.dll", EntryPoint = "EOS_Initialize")]
    internal static extern Result EOS_Initialize(ref AndroidInitializeOptionsInternal options);
}
