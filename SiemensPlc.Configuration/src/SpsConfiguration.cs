using System.Runtime.InteropServices;
using Accon.AGLink;
using IPETRONIK.IPEmotion.Acquisition.MalApi;
using IPETRONIK.Shared.Types;

namespace SiemensPlc
{
	/// <summary>
	/// Main class for the interface configuration.
	/// </summary>
	public class SpsConfiguration : IMalConfigurationExtension, IMalNodeExtension
	{
		#region IMalConfigurationExtension, IMalNodeExtension

		/// <summary>
		/// No action.
		/// </summary>
		public void InitAfterUserCreate()
		{
		}

		/// <summary>
		/// No action.
		/// </summary>
		public void InitAfterLoad()
		{
		}

		/// <summary>
		/// No action.
		/// </summary>
		public void CleanupBeforeUserDelete()
		{
		}

		#endregion

		#region IMalNodeExtension

		/// <summary>
		/// Not synchronized, so two nodes assigned at once on different threads could both set the
		/// path.
		/// </summary>
		static bool pathSet = false;
		IMalNode malNode;
		/// <summary>
		/// This import is not called here; the setter goes through the AGL4 wrapper instead.
		/// </summary>
		[DllImport("AGLink40.DLL", EntryPoint = "AGL_SetParaPath")]
		protected extern static int AGL_SetParaPath([MarshalAs(UnmanagedType.LPStr)]string paraPath);
		public IMalNode MalNode {
			get {
				return malNode;
			}
			// Assigning a node replaces the stored one every time, but the data path is set only
			// on the first assignment in the process because the flag is static and shared by all
			// instances.
			set {
				malNode = value;
				// Is AGL_SetParaPath already done?
				if (pathSet == false) {
					// Set Path for AGLink40.dll to the IPEmotion data directory
					int err = AGL4.SetParaPath(malNode.MalDescription.ApplicationDataDirectory);
					// Negative return values count as failures and are only written to the trace;
					// assignment still completes without an exception.
					if (err < 0) {
						malNode.TraceInformation("AGL_SetParaPath: " + err);
					}
					// The flag is set even when the call returns a negative code, so a failed path
					// setting is never retried for a later node.
					pathSet = true;
				}
			}
		}
		/// <summary>
		/// No supported action.
		/// </summary>
		public void PostDetectHardware()
		{
		}

		/// <summary>
		/// No supported action.
		/// </summary>
		public void PostInitHardware()
		{
		}

		/// <summary>
		/// No supported action.
		/// </summary>
		public void PostResetHardware()
		{
		}

		/// <summary>
		/// No supported action.
		/// </summary>
		public void PostStartAcquisition()
		{
		}

		/// <summary>
		/// No supported action.
		/// </summary>
		public void PostStopAcquisition()
		{
		}

		/// <summary>
		/// No supported action.
		/// </summary>
		public void PostSyncHardware()
		{
		}

		/// <summary>
		/// No supported action.
		/// </summary>
		public void PreInitHardware()
		{
		}

		/// <summary>
		/// No supported action.
		/// </summary>
		public void PreResetHardware()
		{
		}

		/// <summary>
		/// No supported action.
		/// </summary>
		public void PreStartAcquisition()
		{
		}

		/// <summary>
		/// No supported action.
		/// </summary>
		public void PreStopAcquisition()
		{
		}

		/// <summary>
		/// No supported action.
		/// </summary>
		public void PreSyncHardware()
		{
		}

		#endregion

	}
}
