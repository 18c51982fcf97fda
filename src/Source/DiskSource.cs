using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using System.Runtime.InteropServices;

namespace Brimerel.Exactive.Licensing.Source
{
	/// <summary>
	/// LicenseSource type for all licensing files (on harddisks or removable media, or http which is not implemented yet)
	/// </summary>
	/// <remarks>
	/// This source type implementes detection of media changes on removable media and enables usage of
	/// removable media licenses.
	/// </remarks>
	public sealed class DiskSource
		: LicenseSource
	{
		/// <summary>
		/// Removed uses MaxValue for "present at last check" and MinValue for "never existed"; any
		/// other value is when the absence was first seen.
		/// </summary>
		static readonly DateTime FileExists = DateTime.MaxValue;
		static readonly DateTime FileNeverExisted = DateTime.MinValue;
		const int RemovableDeviceExistingTestFrequency = 10000; // how often to test for an existing media that is attached to a disk drive (10 seconds)
		const int NotificationDelay = 200; // (0.2 seconds)
		static readonly TimeSpan RecheckIfNotExisting = TimeSpan.FromSeconds(10);

		private FileSystemWatcher m_watcherFile; // should volatile be applied?
		private bool m_changed;
		private bool m_invalid;
		private bool m_onRemovableDevice;

		/// <summary>
		/// While set, timer notifications are held back so the source's own write does not trigger
		/// a reload.
		/// </summary>
		bool m_inWriting;   // should *not* get written any more

		/// <summary>
		/// Creates a new disk based license source for the currently bootet operating system.
		/// </summary>
		public DiskSource()
		{
			Filename = null;
			Removed = FileExists;
			m_onRemovableDevice = false;
		}

		/// <summary>
		/// Creates a new disk based license source
		/// </summary>
		/// <param name="filename">the file containing the licenses</param>
		public DiskSource(string filename)
		{
			// An empty name is rejected like null.
			if (String.IsNullOrEmpty(filename))
				throw new ArgumentNullException("filename");

			Filename = filename;
			Removed = FileNeverExisted;

			// convert relative path to absolute paths: This must be done before starting the watcher
			// Some very old versions of windows may have troubles with GetFullPathName because of "\\?demo.bin"
			// the caller determined the license file name (c:demo.bin) and based on this determined the license source disk
			// with the exception KeyNotFound ... we just ignore this exception which likely means that the disk is not usable so any way ...
			try
			{
				// The watcher and drive test need an absolute path. An unusable path marks the
				// source invalid for good and it is never watched.
				Filename = Path.GetFullPath(filename);
			}
			catch
			{
				// this is an IO exception. We treat all illegal paths here as not existing
				m_onRemovableDevice = false;
				m_invalid = true; // will be never again checked for existance because the file is taken for non-removable
				return;
			}

			// now try to guess wether the drive also contains some badness
			m_onRemovableDevice = true; // true by default
			// Link failures are ignored here; the Removed value still shows that the file was
			// never seen.
			try
			{
				Link();
			} // ignore any exception at this time
			catch
			{
			}
		}

		void Unlink()
		{
			// Swapping the field for null lets concurrent callers release the watcher only once.
			FileSystemWatcher w = System.Threading.Interlocked.Exchange(ref m_watcherFile, null);
			if (w != null)
				try
				{
					w.EnableRaisingEvents = false;
					w.Renamed -= new RenamedEventHandler(FileRenamed);
					w.Deleted -= new FileSystemEventHandler(FileChanged);
					w.Changed -= new FileSystemEventHandler(FileChanged);
					w.Created -= new FileSystemEventHandler(FileChanged);
					w.Dispose();
				}
				catch // may struck with cos of thread lifetiming
				{
				}

			// The timer is stopped and its handler removed under the same lock the handlers use,
			// so a pending notification cannot survive relinking.
			lock (m_timer)
			{
				ElapsedEventHandler u = System.Threading.Interlocked.Exchange(ref m_usedElapsedEventHandler, null);
				if (m_timer.Enabled)
					m_timer.Enabled = false;
				if (u != null)
					m_timer.Elapsed -= u;
				m_pendingNotification = false;
			}
		}

		/// <summary>
		/// entry point for IDisposable Dispose
		/// </summary>
		/// <param name="disposeEvenManagedStuff">true if everything shall be disposed, false if we are part of the finalizer</param>
		protected override void Dispose(bool disposeEvenManagedStuff)
		{
			Unlink();
			m_timer.Dispose();
			Filename = null;
			m_invalid = true;  // will not be accessed any more
		}

		private Timer m_timer = new Timer();
		private bool m_filePresent = true;
		DateTime m_lastWriteTime = DateTime.MinValue;

		private ElapsedEventHandler m_usedElapsedEventHandler;
		bool m_pendingNotification; // protected by the lock on the timer

		/// <summary>
		/// Access errors count as "no file". The method returns true only on a change and records
		/// the new state.
		/// </summary>
		private bool FilePresenceChanged()
		{
			bool hasFile;
			try
			{
				hasFile = File.Exists(Filename);
			}
			catch
			{
				hasFile = false;
			}

			if (hasFile == m_filePresent)
				return false;

			m_filePresent = hasFile;
			return true;
		}

		/// <summary>
		/// this function is invoked by the timer
		/// at the moment we do not care if the same callback is invoked
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void FileExistingTest(object sender, ElapsedEventArgs e)
		{
			try
			{
				bool changed = false;
				bool filePresenceChanged = FilePresenceChanged();

				lock (m_timer)
				{
					// A change flagged by the watcher is reported after one NotificationDelay
					// tick, then the poll goes back to the 10 second rate. If a write is still
					// running, the report waits for the next tick.
					if (m_pendingNotification)
					{
						if (m_inWriting)
							return;
						// by monitoring this state, we can prevent repeated notifications in short time periods
						m_pendingNotification = false;
						m_timer.Interval = RemovableDeviceExistingTestFrequency;

						changed = true;
					}
					else if (m_inWriting)
					{
						m_pendingNotification = true;
						m_timer.Interval = NotificationDelay;
					}
					else if (filePresenceChanged)
						changed = true;
					else if ((m_filePresent) && (m_lastWriteTime != File.GetLastWriteTimeUtc(Filename)))
						changed = true;
				}

				if (changed)
				{
					m_changed = true;
					FireNeedsRecheck();
				}
			}
			catch
			{
				// silently ignore this exception
			}
		}

		// watch for file deletion on non-removable media
		private void DelayedNotification(object sender, ElapsedEventArgs e)
		{
			try
			{
				bool changed = false;

				lock (m_timer)
				{
					// On fixed disks the timer only debounces watcher events; several events
					// within 200 ms give one recheck.
					if (m_pendingNotification)
					{
						if (m_inWriting)
							return;
						// by monitoring this state, we can prevent repeated notifications in short time periods
						changed = true;
					}

					m_pendingNotification = false;
					m_timer.Interval = RemovableDeviceExistingTestFrequency;
				}

				if (changed)
				{
					m_changed = true;
					FireNeedsRecheck();
				}
			}
			catch
			{
				// silently ignore this exception
			}
		}

		void Link()
		{
			// Any earlier watcher and timer handler are dropped first, so Reset does not stack
			// handlers.
			Unlink();

			try
			{
				// do not notify for pending changes
				m_changed = false;

				if (!File.Exists(Filename))
				{
					// Only a change from present to missing gets a timestamp; MinValue ("never
					// existed") is kept.
					if (Removed == FileExists)
						Removed = DateTime.Now; // assume the thing to be removed in the last check, but check again
				}
				else
					Removed = FileExists;

				// get the drive and path parts
				string root = Path.GetPathRoot(Filename);
				string path = Path.GetDirectoryName(Filename);
				string filepart = Path.GetFileName(Filename);

				// see wether the drive is removable

				m_onRemovableDevice = IsRemovableDevice(path);
				if (m_onRemovableDevice)
				{
					// see wether the file still exists
					FilePresenceChanged();

				    m_usedElapsedEventHandler = FileExistingTest;
					m_timer.Elapsed += m_usedElapsedEventHandler;
					m_timer.Interval = RemovableDeviceExistingTestFrequency;
				}
				else
				{
				    m_usedElapsedEventHandler = DelayedNotification;
					m_timer.Elapsed += m_usedElapsedEventHandler;
					m_timer.Interval = NotificationDelay;
				}
				m_timer.Enabled = true;

				// establish listening on modifications of the files
				if (Directory.Exists(path))
				{
					// The watcher is only set up when the directory exists; without it
					// GetNextCheckTime falls back to polling every 10 seconds.
					m_watcherFile = new FileSystemWatcher(path, filepart);
					m_watcherFile.EnableRaisingEvents = true;
					m_watcherFile.Created += new FileSystemEventHandler(FileChanged);
					m_watcherFile.Changed += new FileSystemEventHandler(FileChanged);
					m_watcherFile.Deleted += new FileSystemEventHandler(FileChanged);
					m_watcherFile.Renamed += new RenamedEventHandler(FileRenamed);
				}
			}
			catch
			{
				// as long as the Removed member is not FileExists, the caller can determine that license raised an exception
				// at startup.
				if (Removed == FileExists)
					Removed = FileNeverExisted;
			}
		}

		void FileChanged(object sender, FileSystemEventArgs e)
		{
			// Watcher events only arm the debounce; the timer callback does the notifying.
			m_pendingNotification = true;
			m_timer.Interval = NotificationDelay;
		}

		void FileRenamed(object sender, RenamedEventArgs e)
		{
			m_pendingNotification = true;
			m_timer.Interval = NotificationDelay;
		}

		#region check for removable devices and media

		/// <summary>
		/// Gets a value indicating whether the drive with the given path is a removable drive.
		/// </summary>
		/// <param name="path">the path</param>
		private bool IsRemovableDevice(string path)
		{
			// http paths are not removable
			if ((path == null) || (path.Length < 2) || (path[1] != ':'))
				return false;
			string drive = path.Substring(0, 1);

			try
			{
				DriveInfo[] allDrives = DriveInfo.GetDrives();

				foreach (DriveInfo d in allDrives)
					if (d.RootDirectory.FullName.Substring(0, 1).Equals(drive, StringComparison.InvariantCultureIgnoreCase))
					{
						switch (d.DriveType)
						{
							case DriveType.Removable:

								// the easy case: this is the slow USB drive where one can replace the media
								return true;

							// Network, CD and other non-fixed, non-removable types count as
							// non-removable.
							default:
								return false;

							// Fixed drives can still be hot-pluggable, so the device is asked
							// whether its media is removable.
							case DriveType.Fixed:

								try
								{
									// Zero access rights are enough to query device properties
									// without needing read rights.
								    IntPtr hDevice = CreateFileW(@"\\.\" + d.Name[0] + ":", 0, FileShareReadWrite, IntPtr.Zero, OpenExisting, FileAttributeNormal, IntPtr.Zero);
									if ((hDevice != IntPtr.Zero) && (hDevice != new IntPtr(-1)))
										try
										{
											const int IOCTL_STORAGE_GET_HOTPLUG_INFO = 0x002d0c14;
											HotPlug hotplugInfo;
											int returnedBytes;
											hotplugInfo.Size = 0;
											hotplugInfo.MediaRemovable = false;
											hotplugInfo.MediaHotplug = false;
											hotplugInfo.DeviceHotplug = false;
											hotplugInfo.WriteCacheEnableOverride = false;
											returnedBytes = 0;

											if (DeviceIoControl(hDevice, IOCTL_STORAGE_GET_HOTPLUG_INFO,
													IntPtr.Zero, 0,
													out hotplugInfo, 20, ref returnedBytes, IntPtr.Zero))
											{
												// At least 8 bytes must come back before the
												// removable flag is trusted.
												if ((returnedBytes >= 8)
													&& (hotplugInfo.Size >= 8)
													&& (hotplugInfo.MediaRemovable))
													return true;
											}
										}
										finally
										{
											CloseHandle(hDevice);
										}
								}
								catch
								{
								}

								// got a problem here, play it save and take it for non-removable
								return false;
						}
					}
			}
			catch
			{
			}
			// If the drive is not found or listing drives fails, the drive is treated as
			// removable, which keeps it polled.
			return true;
		}

		const uint FileShareReadWrite = 3;
		const uint OpenExisting = 3;
		const uint FileAttributeNormal = 0x80;

		[DllImport("kernel32.dll", EntryPoint = "QueryDosDeviceW")]
		static extern uint QueryDosDevice([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, uint bufferSize);

		[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern IntPtr CreateFileW(
			string name,
			uint desiredAccess,
			uint shareMode,
			IntPtr security,
			uint creationDisposition,
			uint flagsAndAttributes,
			IntPtr template);

		[DllImport("kernel32", SetLastError = true)]
		static extern bool CloseHandle(IntPtr handle);

		[DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
		static extern bool DeviceIoControl(
			IntPtr hDevice,
			int IoControlCode,
			IntPtr inBuffer,
			int nInBufferSize,
			out HotPlug OutBuffer,
			int nOutBufferSize,
			ref int pBytesReturned,
			IntPtr Overlapped
			);

		/// <summary>
		/// Laid out to match the native hotplug info block: an int size followed by four flags, 20
		/// bytes in all when each bool is marshalled as 4 bytes.
		/// </summary>
		struct HotPlug
		{
			public int Size;
			public bool MediaRemovable;
			public bool MediaHotplug;
			public bool DeviceHotplug;
			public bool WriteCacheEnableOverride;
		};
		#endregion






		/// <summary>
		/// the filename of the licensing files
		/// </summary>
		public string Filename
		{
			get;
			private set;
		}

		/// <summary>
		/// The point of time when the file was detected as removed for the first time
		/// <list type="bullets">
		/// <listitem>If the result is <code>DateTime.MaxValue</code>, the file did exist at the last check. </listitem>
		/// <listitem>If the result is <code>DateTime.MinValue</code>, the file does not exist and never existed. </listitem>
		/// <listitem>If the result has any other value, the file did not exist during the last check, and the file was not
		/// present at the mentioned time.</listitem>
		/// </list>
		/// </summary>
		public DateTime Removed
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the type of the source.
		/// </summary>
		/// <value>The type.</value>
		public override LicenseSourceType Type
		{
			get
			{
				if (m_onRemovableDevice)
					return LicenseSourceType.RemovableMedium;
				else
					return LicenseSourceType.Harddisk;
			}
		}

		/// <summary>
		/// Gets the next interval time to check the source. This implies the containing 
		/// <see cref="Brimerel.Exactive.Licensing.LicenseController">LicenseController</see>.
		/// </summary>
		/// <param name="now">the current time</param>
		/// <returns>the maximum time span that may elapse before a new check</returns>
		public override TimeSpan GetNextCheckTime(DateTime now)
		{
			// a request has been pended, so do it now
			if (m_changed)
				return TimeSpan.Zero;

			// A dead source is never polled again.
			if (m_invalid)
				return TimeSpan.MaxValue;

			// if there is no file wather enabled, recheck every 10 seconds
			if ((m_watcherFile == null) && (Filename != null))
				return RecheckIfNotExisting;

			if (Check(now) == LicenseCheckResult.Valid)
				return TimeSpan.MaxValue;

			// it is at least the minimal next timeout
			return TimeSpan.Zero;
		}

		/// <summary>
		/// Checks all licenses in this memory for validity and display purposes.
		/// </summary>
		/// <param name="now">the current time</param>
		/// <returns><code>true</code> if the check operation was invalid for technical reasons</returns>
		public override LicenseCheckResult Check(DateTime now)
		{
			if (m_invalid)
				return LicenseCheckResult.Invalid;

			// Only a flagged change or removable media triggers an existence test; fixed disks
			// otherwise rely on the recorded state.
			if ((m_changed) || (m_onRemovableDevice))
			{
				try
				{
					if ((Filename != null) && File.Exists(Filename))
					{
						// time is increasing unsteady and nobody knows the info -> just record when the removed mark changed
						if (Removed != FileExists)
						{
							// A file that reappears triggers one more recheck, and MediaContentChanged
							// is returned so the caller reloads it.
							Removed = FileExists;

							// notify that something changed
							m_changed = true;
							FireNeedsRecheck();
						}

						// notify the higher level logic
						return m_changed ? LicenseCheckResult.MediaContentChanged : LicenseCheckResult.Valid;
					}
				}
				catch
				{
				}

				// The first missed check records when the file vanished; later misses keep that
				// time.
				if (Removed == FileExists)
					Removed = now;
			}

			if (Removed != FileExists)
				return LicenseCheckResult.MediaRemoved;

			return LicenseCheckResult.Valid;
		}

		/// <summary>
		/// Resets a source to a state for validity checking.
		/// </summary>
		public override void Reset()
		{
			// object is dead
			if (m_invalid)
				return;

			if (Filename != null)
			{
				// Relinking re-detects the drive type and the file state before checking.
				Unlink();
				Link();
				Check(DateTime.Now);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the source requires writing.
		/// </summary>
		/// <value><code>true</code> if writing is necessary, <code>false</code> otherwise</value>
		/// <remarks>
		/// Writing is required if there are new installation licenses, a license had to be renewed, stratched or the
		/// media was about to be removed.
		/// </remarks>
		public override bool RequiresWriting
		{
			get;
			internal set;
		}

		#region Reading and writing
		internal string[] Read()
		{
			if (File.Exists(Filename))
			{
				// The write time is recorded so the removable-media poll can spot later edits.
				m_lastWriteTime = File.GetLastWriteTimeUtc(Filename);
				return File.ReadAllLines(Filename);
			}
			return null;
		}

		internal override void Write(List<Exactive.Licensing.LicenseSet> setList)
		{
			if (Filename != null)
			{
				// all license sets that are not valid anymore
				DateTime now = DateTime.Now;

				// create a string
				StringBuilder builder = new StringBuilder(4096);
				builder.AppendLine("# This is a Brimerel license file of Exactive instrument models.");
				builder.AppendLine("# You must not modify this file.");
				builder.AppendLine(String.Empty);

				// check the consitency of the document, and write the sets
				foreach (Exactive.Licensing.LicenseSet set in setList)
				{
					// A set from another source would be written into the wrong file, so the whole
					// write is refused.
					if (set.Source != this)
						throw new InvalidOperationException("Writing requested for an element that was taken from a different source.");

					// do not add invalid entries again so that the file does not grow forever..: Also do not add
					// empty target type entries, which are the "already stratched sets"
					if ((set.TargetType != LicenseTargetType.Invalid) && !(set.TimeoutInternal < now))
						builder.Append(set.Get(LicenseSet.Decoration.ForFile));
				}

				try
				{
					// while writing, do not notify changes
					m_inWriting = true;

					// encode the buffer and write it to its destination
					byte[] newBytes = Encoding.UTF8.GetBytes(builder.ToString());
					File.WriteAllBytes(Filename, newBytes);
				}
				finally
				{
					// re-enable notfying for changes
					m_inWriting = false;
					// After the write a recheck is always requested, so the file is reread even if
					// writing failed.
					m_changed = true;
					RequiresWriting = false;
					FireNeedsRecheck();
				}
			}
			else
				RequiresWriting = false;
		}
		#endregion
	}
}
