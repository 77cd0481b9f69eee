/*
 * Wraps native DES routines. EncryptData and DecryptData first load the key and direction into the
 * native code through deskey. They then run des from a pinned input buffer into a pinned output
 * buffer of the same length, so deskey must always come before des. InfFileDescription only
 * records where an unpacked INF file lives, its content hash and the package it came from.
 */
using System.Runtime.InteropServices;
using Replay.Core.Implementation.BootCdBuilder.Native;

namespace Replay.Core.Implementation.BootCdBuilder.Common
{
   public class InfFileDescription
   {
      public string InfPath { get; set; }
      public string InfHash { get; set; }
      public string PackagePath { get; set; }
      public string ExtractedPath { get; set; }
   }

   public static class DesEncryption
   {
      public static byte[] EncryptData(byte[] data, byte[] key)
      {
         ApplyDesKey(key, DesMode.Encrypt);
         return ProcessData(data);
      }

      public static byte[] DecryptData(byte[] data, byte[] key)
      {
         ApplyDesKey(key, DesMode.Decrypt);
         return ProcessData(data);
      }

      private enum DesMode
      {
         Encrypt,
         Decrypt
      }

      private static void ApplyDesKey(byte[] key, DesMode mode)
      {
         // Pinning gives deskey a fixed address for the key, and the handle is released as soon as
         // the call returns.
         GCHandle handle = GCHandle.Alloc(key, GCHandleType.Pinned);
         var ptrKey = handle.AddrOfPinnedObject();
         NativeMethods.deskey(ptrKey, (int)mode);
         handle.Free();
      }

      private static byte[] ProcessData(byte[] data)
      {
         GCHandle dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
         var outData = new byte[data.Length];
         GCHandle outDataHandle = GCHandle.Alloc(outData, GCHandleType.Pinned);
         NativeMethods.des(dataHandle.AddrOfPinnedObject(), outDataHandle.AddrOfPinnedObject());

         dataHandle.Free();
         outDataHandle.Free();

         return outData;
      }
   }
}
