using System;
using System.Windows.Forms;

namespace FirmwareUpgrade
{
	/// <summary>
	/// A ListView whose columns can be moved
	/// </summary>
	public class ListViewEx : ListView
	{
		/// <summary>
		/// Sets the display position of a column
		/// </summary>
		/// <param name="column">The index of the column</param>
		/// <param name="position">The position it is shown at, counted from the left</param>
		public void SetColumnPosition(int column, int position)
		{
			Columns[column].DisplayIndex = position;
		}
	}
}
