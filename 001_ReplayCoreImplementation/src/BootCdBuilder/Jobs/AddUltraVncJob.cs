/*
 * Writes UltraVNC settings into the INI file named by the request as a cancelable child step of a
 * boot CD build. Each of its three stages checks for cancellation and writes a status line, then
 * sets progress to 33, 66 and 100 in turn. The password stage stores an eight-byte DES-encrypted
 * form of the password as binary data in the ultravnc section. The port stage writes the admin
 * section's port settings through the Win32 wrapper.
 */
namespace Replay.Core.Implementation.BootCdBuilder.Jobs
{
   using System;
   using System.Globalization;
   using System.IO;
   using System.Text;

   using Replay.Common.Contracts.Win32Api;
   using Replay.Common.Implementation.Utilities.IOWrappers;
   using Replay.Core.Contracts.BackgroundJobs;
   using Replay.Core.Contracts.BootCdBuilder.Jobs;
   using Replay.Core.Contracts.Utilities;
   using Replay.Core.Implementation.BackgroundJobs;

   using Common;

   using Replay.Logging;

   using SafeFormatter = Replay.Localization.Base.Contracts.SafeFormatter;

   [BackgroundJobStaticInfo(
           BackgroundJobType.AddUltraVncJob,
           JobKind = BackgroundJobKind.Atomic,
           IsCancelable = true,
           JobProgressUnitName = "percent")]
   public sealed class AddUltraVncJob : ChildBackgroundJob, IAddUltraVncJob
   {
      [ExternalDependency]
      public IIOFacade IOFacade { get; set; }

      [ExternalDependency]
      public IWin32 Win32 { get; set; }

      public new AddUltraVncJobRequest Request
      {
         get
         {
            return (AddUltraVncJobRequest)base.Request;
         }
      }

      public new IBootCdBuilderJob ParentJob
      {
         get
         {
            return (IBootCdBuilderJob)base.ParentJob;
         }
      }

      protected override Action JobActionInternal
      {
         get
         {
            return AddUltraVncTask;
         }
      }

      public AddUltraVncJob(AddUltraVncJobRequest request) 
         : base(request)
      {
         Summary = request.Summary;
      }

      protected override void InitializeJobInternal()
      {
      }

      protected override void Dispose(bool disposing)
      {
         base.Dispose(disposing);
      }

      private void AddUltraVncTask()
      {
         CancellationToken.ThrowIfCancellationRequested();
         ParentJob.StatusWriter.WriteStatus(SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.ModifyingCmdFile, Path.GetFileName(Request.CmdFile)));
         Progress = 33;

         CancellationToken.ThrowIfCancellationRequested();
         ParentJob.StatusWriter.WriteStatus(SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.WritingPasswordInfoToUltraVncIniFile, Path.GetFileName(Request.IniFile)));
         WritePasswordInfo();
         Progress = 66;

         CancellationToken.ThrowIfCancellationRequested();
         ParentJob.StatusWriter.WriteStatus(SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.WritingPortInfoToUltraVncIniFile, Path.GetFileName(Request.IniFile)));
         WritePortInfo();
         Progress = 100;
      }

      private void WritePasswordInfo()
      {
         // A null or empty password writes nothing, leaving any existing passwd entry in the file
         // as it was.
         if (!string.IsNullOrEmpty(Request.Password))
         {
            var encryptedPassword = EncryptPassword();

            Win32.WritePrivateProfileStruct("ultravnc", "passwd", encryptedPassword, Request.IniFile);
         }
      }

      private void WritePortInfo()
      {
         // Automatic selection writes only AutoPortSelect=1 and leaves any PortNumber entry alone.
         // Otherwise AutoPortSelect=0 is written together with the port in invariant form, e.g.
         // 5900 as "5900".
         if (Request.AutoSelectPort)
         {
            Win32.WritePrivateProfileString("admin", "AutoPortSelect", "1", Request.IniFile);
         }
         else
         {
            Win32.WritePrivateProfileString("admin", "AutoPortSelect", "0", Request.IniFile);
            Win32.WritePrivateProfileString("admin", "PortNumber", Request.Port.ToString(CultureInfo.InvariantCulture), Request.IniFile);
         }
      }

      private byte[] EncryptPassword()
      {
         // ASCII encoding turns each non-ASCII character into a single question-mark byte. The
         // bytes are then cut or zero-padded to eight, so "secret" gains two zero bytes and a
         // ten-character password keeps only its first eight.
         var asciiEncoding = new ASCIIEncoding();
         var outData = asciiEncoding.GetBytes(Request.Password);
         var inData = new byte[8]; // DES must contain 8 bytes
         Array.Copy(outData, inData, Math.Min(outData.Length, inData.Length));

         // The output array has the input's length, so exactly eight encrypted bytes reach the INI
         // file.
         return DesEncryption.EncryptData(inData, new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 });
      }
   }
}
