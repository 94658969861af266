using System;
using System.Linq;


using ICSharpCode.SharpZipLib.Zip;

namespace zalnotor.Actions
{
	/// <summary>
	/// Factory helpers; the overloads with a source also register it as the first item of the
	/// action.
	/// </summary>
	static class DoubleArchiveActionCreator
	{
		/// <summary>
		/// Создает задачу, производящую архивацию данных из архива в архиваю
		/// Путь к архиву на диске задается первым би псоследним параметром
		/// </summary>
		/// <param name="destinationPath">путь к архиву, куда писать архиваруемые файлы</param>
		/// <returns>Созданная задача</returns>
		public static DoubleArchiveAction Create(string destinationPath)
		{
			return new DoubleArchiveAction(destinationPath);
		}

		/// <summary>
		/// Создает задачу, производящую архивацию данных из архива в архиваю
		/// Путь к архиву на диске задается первым би псоследним параметром
		/// </summary>
		/// <param name="sourcePath">путь к папке или архиву, из которых нужно брать архивируемые файлы</param>
		/// <param name="isDir">параметр, указывающий, является ли источник - папокй или файлом</param>
		/// <param name="destinationPath">путь к архиву, куда писать архиваруемые файлы</param>
		/// <returns>Созданная задача</returns>
		public static DoubleArchiveAction Create(string sourcePath, bool isDir, string destinationPath)
		{
			DoubleArchiveAction result = new DoubleArchiveAction(isDir, destinationPath);
			result.AddItem(isDir, sourcePath);
			return result;
		}

		/// <summary>
		/// Создает задачу, производящую архивацию данных из архива в архиваю
		/// Путь к архиву на диске задается первым би псоследним параметром
		/// </summary>
		/// <param name="sourcePath">путь к папке или архиву, из которых нужно брать архивируемые файлы</param>
		/// <param name="isDir">параметр, указывающий, является ли источник - папокй или файлом</param>
		/// <param name="destinationPath">путь к архиву, куда писать архиваруемые файлы</param>
		/// <returns>Созданная задача</returns>
		public static DoubleArchiveAction Create(string sourcePath, bool isDir, string destinationPath, string arcPath)
		{
			DoubleArchiveAction result = new DoubleArchiveAction(isDir, destinationPath);
			result.AddItem(isDir, sourcePath, arcPath);
			return result;
		}
	}

	/// <summary>
	/// Double archive backup action.
	/// Class for creating zip archives that contain another zip archives.
	/// </summary>
	internal class DoubleArchiveAction : ArchiveAction
	{
		/// <summary>
		/// Non-null only during Close, for the group currently being written; reset to null
		/// afterwards so ZipOut falls back to the outer stream.
		/// </summary>
		ZipOutputStream	m_innerStream = null;

		#region Public methods

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="destinationPath">Destination path</param>
		public DoubleArchiveAction(string destinationPath) : 
			base (destinationPath)
		{
		} // End of DoubleArchiveAction

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="destinationPath">Destination path</param>
		public DoubleArchiveAction(bool isDir, string destinationPath) :
			base(isDir, destinationPath)
		{
		} // End of DoubleArchiveAction

		public DoubleArchiveAction(bool isDir, string destinationPath, string arcPath):
			base(isDir, destinationPath, arcPath)
		{
		}

		/// <summary>
		/// Zip output stream to write zip entries to.
		/// </summary>
		public override ICSharpCode.SharpZipLib.Zip.ZipOutputStream ZipOut
		{
			// While a group is being flushed this returns the inner stream, so items written
			// through ZipOut land in that group's nested archive instead of the outer one.
			get
			{
				// Use inner stream if it already exists
				if (m_innerStream != null)
					return m_innerStream;

				// Call base class implementation
				return base.ZipOut;
			}
			set
			{
				// Call base class implementation
				base.ZipOut = value;
			}
		}

		/// <summary>
		/// Close operation
		/// </summary>
		public override void Close()
		{
			// Export the groups; the ordinary items were written into the outer archive already
			foreach (DoubleArciveActionItemGroup actionItem in m_items.OfType<DoubleArciveActionItemGroup>())
			{
				// Create entry
				base.ZipOut.PutNextEntry(new ZipEntry(ZipEntry.CleanName(actionItem.GroupName + "/arc")));

				// Initialize inner stream
				m_innerStream = new ZipOutputStream(base.ZipOut);
				// The inner zip must not close base.ZipOut when it is closed, since the outer
				// archive still needs that stream for the next group's entry and for base.Close.
				m_innerStream.IsStreamOwner = false;

				// Export data
				actionItem.Flush();

				// "Close" archive
				m_innerStream.Close();
			}
			// "Close" inner stream
			m_innerStream = null;

			// Call base class implementation
			base.Close();
		} // End of Close

		/// <summary>
		///	Method for adding a group of items to export
		/// </summary>
		/// <param name="groupName">Group name</param>
		public DoubleArciveActionItemGroup AddItemsGroup(string groupName)
		{
			// Groups are written in the order they were added, each as "<groupName>/arc" in the
			// outer archive.
			DoubleArciveActionItemGroup ret = new DoubleArciveActionItemGroup(this, groupName);

			m_items.Add(ret);

			return ret;
		}

		#endregion

	} // End of DoubleArchiveAction
}
