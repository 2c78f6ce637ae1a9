// Stand-in for the ObjectListView library (namespace BrightIdeasSoftware), which NuGet does not
// serve here. Written from what src/pathetic.cs uses: a virtual list of row objects, each row's
// text read from the property that its column's AspectName names, with row formatting and
// single-click cell editing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace BrightIdeasSoftware
{
	public class OLVColumn : ColumnHeader
	{
		public string AspectName { get; set; }
		public bool FillsFreeSpace { get; set; }
		public bool Groupable { get; set; }
		public bool Hideable { get; set; }
		public bool IsTileViewColumn { get; set; }

		internal PropertyInfo Aspect(object row)
		{
			return row.GetType().GetProperty(AspectName);
		}
	}

	public class CellEditEventArgs : EventArgs
	{
		public object RowObject { get; set; }
		public object NewValue { get; set; }
		public bool Cancel { get; set; }
	}

	public delegate void CellEditEventHandler(object sender, CellEditEventArgs e);

	public class FormatRowEventArgs : EventArgs
	{
		public object Model { get; set; }
		public ListViewItem Item { get; set; }
	}

	public class ObjectListView : ListView
	{
		public enum CellEditActivateMode
		{
			None,
			SingleClick
		}
	}

	public class FastDataListView : ObjectListView, ISupportInitialize
	{
		IList rows = new object[0];
		TextBox editor;
		int editIndex;

		public List<OLVColumn> AllColumns { get; } = new List<OLVColumn>();
		public Color AlternateRowBackColor { get; set; }
		public bool UseAlternatingBackColors { get; set; }
		public Color SelectedColumnTint { get; set; }
		public bool UseCellFormatEvents { get; set; }
		public CellEditActivateMode CellEditActivation { get; set; }
		public bool CellEditTabChangesRows { get; set; }
		// Rows are edited in the cell editor, so the ListView's own label edit stays off.
		public new bool LabelEdit { get; set; }

		public event CellEditEventHandler CellEditFinishing;
		public event EventHandler<FormatRowEventArgs> FormatRow;

		public object DataSource
		{
			get { return rows; }
			set
			{
				rows = (IList)value ?? new object[0];
				VirtualListSize = rows.Count;
				PerformLayout();
				Invalidate();
			}
		}

		public IList SelectedObjects
		{
			get { return SelectedIndices.Cast<int>().Select(i => rows[i]).ToList(); }
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		protected override void OnRetrieveVirtualItem(RetrieveVirtualItemEventArgs e)
		{
			var row = rows[e.ItemIndex];
			e.Item = new ListViewItem(Columns.Cast<OLVColumn>()
				.Select(c => Convert.ToString(c.Aspect(row).GetValue(row, null))).ToArray());
			if (UseAlternatingBackColors && e.ItemIndex % 2 == 1)
				e.Item.BackColor = AlternateRowBackColor;
			if (FormatRow != null)
				FormatRow(this, new FormatRowEventArgs { Model = row, Item = e.Item });
			base.OnRetrieveVirtualItem(e);
		}

		protected override void OnLayout(LayoutEventArgs e)
		{
			// Only the first FillsFreeSpace column takes the spare width in this stub, whereas
			// ObjectListView shares the free space among all columns marked FillsFreeSpace.
			var filler = Columns.Cast<OLVColumn>().FirstOrDefault(c => c.FillsFreeSpace);
			if (filler != null)
			{
				// ClientSize holds the vertical scroll bar, which shows when the last row reaches
				// the bottom.
				var bar = VirtualListSize > 0 && GetItemRect(VirtualListSize - 1).Bottom >= ClientSize.Height;
				filler.Width += ClientSize.Width - (bar ? SystemInformation.VerticalScrollBarWidth : 0)
					- Columns.Cast<ColumnHeader>().Sum(c => c.Width);
			}
			base.OnLayout(e);
		}

		protected override void OnMouseClick(MouseEventArgs e)
		{
			base.OnMouseClick(e);
			var item = GetItemAt(e.X, e.Y);
			if (item != null && CellEditActivation == CellEditActivateMode.SingleClick
				&& ModifierKeys == Keys.None)
				StartCellEdit(item.Index);
		}

		/// <summary>
		/// This stub always opens the editor over the first column and writes back through that
		/// column's AspectName, whichever cell was clicked, whereas ObjectListView edits the column
		/// of the clicked cell.
		/// </summary>
		void StartCellEdit(int index)
		{
			var bounds = GetItemRect(index);
			editIndex = index;
			editor = new TextBox { Font = Font, Text = Items[index].Text,
				Bounds = new Rectangle(bounds.X, bounds.Y, Columns[0].Width, bounds.Height) };
			editor.PreviewKeyDown += (s, e) => e.IsInputKey = true;
			editor.KeyDown += EditorKeyDown;
			editor.Leave += (s, e) => FinishCellEdit(true);
			Controls.Add(editor);
			editor.Focus();
		}

		void EditorKeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape)
				FinishCellEdit(false);
			else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Tab)
				FinishCellEdit(true);
			if (e.KeyCode == Keys.Tab && CellEditTabChangesRows && editIndex + 1 < VirtualListSize)
				StartCellEdit(editIndex + 1);
		}

		void FinishCellEdit(bool accept)
		{
			var box = editor;
			if (box == null)
				return;
			editor = null;
			if (accept)
			{
				var row = rows[editIndex];
				var args = new CellEditEventArgs { RowObject = row, NewValue = box.Text };
				if (CellEditFinishing != null)
					CellEditFinishing(this, args);
				if (!args.Cancel)
				{
					((OLVColumn)Columns[0]).Aspect(row).SetValue(row, args.NewValue, null);
					Invalidate();
				}
			}
			if (box.Focused)
				Focus();
			Controls.Remove(box);
			box.Dispose();
		}
	}
}
