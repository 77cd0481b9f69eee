/*
 * Wraps a native dedupe key behind ICryptographicKey, exposing it through NativeKey and disposing
 * it on explicit Dispose, after which NativeKey returns null.
 */
using System;

namespace Replay.Core.Implementation.DedupeVolumeManager
{
	using Contracts.DedupeVolumeManager;
	using NativeWrapper.DedupeVolumeManager;

	internal sealed class CryptographicKey : ICryptographicKey
	{
		private NativeWrapper.DedupeVolumeManager.CryptographicKey _nativeKey;

		internal CryptographicKey(NativeWrapper.DedupeVolumeManager.CryptographicKey nativeKey)
		{
			_nativeKey = nativeKey;
		}

		~CryptographicKey()
		{
			Dispose(false);
		}

		public NativeWrapper.DedupeVolumeManager.CryptographicKey NativeKey
		{
			get
			{
				return _nativeKey;
			}
		}

		public void Dispose()
		{
			Dispose(true /*disposing*/);

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only the disposing path touches the native key; nulling it makes a second Dispose a
		/// no-op.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_nativeKey != null)
				{
					_nativeKey.Dispose();
					_nativeKey = null;
				}
			}
		}
	}
}
