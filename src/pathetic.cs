/*
 * Edits a semicolon-separated user environment variable, PATH by default, whose name is typed into
 * textBox2. PathListModel splits the raw text into Entry objects and joins them back; the form
 * keeps textBox1 and the list view in step by sending every list edit back through textBox1, whose
 * TextChanged handler reparses the text and rebinds the list. On load the variable is read from
 * user scope. On closing, if the name or text changed, the user is asked whether to write it back,
 * and a failed write keeps the form open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace IxsaRex.pathetic
{
	class PathListModel
	{
		public string Text
		{
			get { return GetText();	}
			set { SetText(value); }
		}

		private string GetText()
		{
			// Each path gets a trailing ';' and all trailing semicolons are then trimmed, so
			// entries "a","b" give "a;b", while "a","" give "a;;" and then "a", losing the empty
			// last entry.
			return string.Concat(Entries.Select(x => x.Path + ";").ToArray()).TrimEnd(';');
		}

		public class Entry
		{
			public string Path
			{
				get { return path; }
				set { path = value; }
			}
			string path = "";

			public Entry(string s)
			{
				path = s;
			}
		}

		public List<Entry> Entries
		{
			get { return paths; }
			set { paths = value; }
		}
		List<Entry> paths = new List<Entry>();

		private void FillFrom(IEnumerable<string> paths)
		{
			foreach (var path in paths)
				Entries.Add(new Entry(path));
		}

		private void SetText(string p)
		{
			Entries.Clear();
			// Split keeps empty pieces: "a;;b" gives three entries with an empty middle one, and
			// "" gives one empty entry.
			FillFrom(p.Split(';').Select(x => x.Trim()));
		}
	}

	public class PathEticMainForm : Form
	{
		private TextBox textBox1;
		private BrightIdeasSoftware.FastDataListView fastDataListView1;
		private BrightIdeasSoftware.OLVColumn MainColumn;
		private TextBox textBox2;

		PathListModel Model = new PathListModel();

		bool changed = false;

		private IContainer components = null;

		public PathEticMainForm()
		{
			InitializeComponent();
			SetBindings();
		}

		private void SetBindings()
		{
			fastDataListView1.DataSource = Model.Entries;
			// The designer starts the list in List view; Details is set here so the single Path
			// column is shown.
			fastDataListView1.View = View.Details;
		}

		private void fastDataListView1_AfterUncaughtLabelEdit(object sender, LabelEditEventArgs e)
		{
			if (e.Label != null)
			{
				UpdateEditedItem(e);
				GetTextFromModelAndShow();
			}
		}

		private void GetTextFromModelAndShow()
		{
			textBox1.Text = Model.Text;
		}

		private void UpdateEditedItem(LabelEditEventArgs e)
		{
			// e.Item is the row index, used directly as an index into Entries, so row order must
			// match list order.
			Model.Entries[e.Item].Path = e.Label;
		}

		private void PathEticMainForm_KeyDown(object sender, KeyEventArgs e)
		{
			// KeyPreview is on, so Ctrl+W reaches the form even while a child control has focus.
			if (e.Control && e.KeyCode == Keys.W)
				this.Close();
		}

		private void textBox1_TextChanged(object sender, EventArgs e)
		{
			// BeginUpdate pairs with the EndUpdate in UpdateView. Entries are rebuilt as new
			// objects from the text on every keystroke.
			BeginUpdate();

			UpdateModel();

			UpdateView();

			changed = true;
		}

		private void BeginUpdate()
		{
			fastDataListView1.BeginUpdate();
		}

		private void UpdateView()
		{
			fastDataListView1.DataSource = Model.Entries;
			fastDataListView1.EndUpdate();
		}

		private void UpdateModel()
		{
			Model.Entries.Clear();
			Model.Text = textBox1.Text;
		}

		private void fastDataListView1_CellEditFinishing(object sender, BrightIdeasSoftware.CellEditEventArgs e)
		{
			try{
				((PathListModel.Entry)e.RowObject).Path = e.NewValue.ToString();
				// The value is written to the entry by hand and the list's own commit is
				// cancelled. Rebuilding the text then reparses it and refreshes the rows; any
				// exception is ignored.
				e.Cancel = true;
				GetTextFromModelAndShow();
			}
			catch{}
		}

		private void PathEticMainForm_Load(object sender, EventArgs e)
		{
			InitializeRegistryValue();
			TryUpdateFromRegistry();
		}

		private void InitializeRegistryValue()
		{
			textBox1.Text = "PATH";
		}

		private void TryUpdateFromRegistry()
		{
			try
			{
				textBox1.Text = TryGetUserPath();
				textBox1.Select(0,0);
			}
			catch { }

			// Setting textBox1.Text above raised TextChanged and set changed, so it is cleared
			// here so that only later edits count.
			this.changed = false;
		}

		private string TryGetUserPath()
		{
			try{
				// A variable that is not set returns null, and a TextBox shows null as empty text.
				return System.Environment.GetEnvironmentVariable(textBox2.Text.Trim(), EnvironmentVariableTarget.User);
			}
			catch{
				return "";
			}
		}
		
		private void PathEticMainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// A failed save keeps the window open with the edits.
			e.Cancel = !AskIfShouldSave();
		}

		/// <summary>
		/// Returns true, allowing the form to close, in every case except a failed TrySetUserPath.
		/// </summary>
		private bool AskIfShouldSave()
		{
			if (changed && ValidUserVariable())
			{
				var result = MessageBox.Show(string.Concat("Do you want to update the ",
					textBox2.Text.Trim(), " variable?"), "Question",
					MessageBoxButtons.YesNo);
				if (result == System.Windows.Forms.DialogResult.Yes)
				{
					return TrySetUserPath(textBox1.Text);
				}
			}
			return true;
		}

		private bool ValidUserVariable()
		{
			return textBox2.Text.Trim().Length > 0;
		}

		private bool TrySetUserPath(string p)
		{
			var varName = textBox2.Text.Trim();

			try{
				System.Environment.SetEnvironmentVariable(varName, 
					p, 
					EnvironmentVariableTarget.User);

				// The value is read back after the write and logged as "[date time] NAME=value" in
				// the system default encoding, with culture-dependent date and time formats.
				File.AppendAllText(
					Path.Combine(Path.GetTempPath(), "pathetic.log"),
					string.Concat("[",
						DateTime.Now.ToShortDateString(),
						" ",
						DateTime.Now.ToShortTimeString(),
						"] ",
						varName,
						"=",
						TryGetUserPath(),
						"\r\n")
					, System.Text.Encoding.Default);
				return true;
			}
			catch (Exception ex){
				MessageBox.Show(ex.Message, "Error");
				return false;
			}
		}

		private void textBox2_TextChanged(object sender, EventArgs e)
		{
			// Renaming the variable also counts as a change, so closing offers to write the
			// current text under the new name.
			changed = true;
		}

		private void textBox2_Validated(object sender, EventArgs e)
		{
			// Validated fires when focus leaves textBox2. Answering Yes replaces textBox1's text
			// and resets changed.
			if (ValidUserVariable())
			{
				var result = MessageBox.Show(
					string.Concat("Do you want load the Value of the ",
						textBox2.Text.Trim(),
						" variable?"),
					"Question",
					MessageBoxButtons.YesNo);
				if (result == System.Windows.Forms.DialogResult.Yes)
				{
					TryUpdateFromRegistry();
				}
			}
		}

		private void fastDataListView1_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Delete && fastDataListView1.SelectedObjects.Count > 0)
			{
				foreach (var o in fastDataListView1.SelectedObjects)
				{
					var entry = o as PathListModel.Entry;
					if (entry != null)
					{
						Model.Entries.Remove(entry);
					}
				}

				// Rebuilding the text after the removals reparses it through TextChanged,
				// refreshing the rows.
				GetTextFromModelAndShow();

				fastDataListView1.Focus();
			}
		}

		private void fastDataListView1_FormatRow(object sender, BrightIdeasSoftware.FormatRowEventArgs e)
		{
			var entry = e.Model as PathListModel.Entry;
			if (entry != null)
			{
				// Example: with "C:\a","C:\b","C:\a" and C:\a existing, the third entry has index
				// 2 but its first match is at 0, so it turns orange. The comparison is an exact,
				// case-sensitive string match.
				if (!System.IO.Directory.Exists(entry.Path))
				{
					e.Item.ForeColor = Color.Red;
					e.Item.ToolTipText = "Directory does not exist";
				}
				else
				{
					var index = Model.Entries.IndexOf(entry);
					var firstIndex = Model.Entries.FindIndex(x => x.Path == entry.Path);
					if (index != firstIndex)
					{
						e.Item.ForeColor = Color.Orange;
						e.Item.ToolTipText = "Entry redundant";
					}
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.fastDataListView1 = new BrightIdeasSoftware.FastDataListView();
			this.MainColumn = new BrightIdeasSoftware.OLVColumn();
			this.textBox2 = new System.Windows.Forms.TextBox();
			((System.ComponentModel.ISupportInitialize)(this.fastDataListView1)).BeginInit();
			this.SuspendLayout();
			// 
			// textBox1
			// 
			this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.textBox1.Font = new System.Drawing.Font("Courier New", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.textBox1.Location = new System.Drawing.Point(112, 13);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(623, 24);
			this.textBox1.TabIndex = 0;
			this.textBox1.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
			// 
			// fastDataListView1
			// 
			this.fastDataListView1.AllColumns.Add(this.MainColumn);
			this.fastDataListView1.AlternateRowBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
			this.fastDataListView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.fastDataListView1.CellEditActivation = BrightIdeasSoftware.ObjectListView.CellEditActivateMode.SingleClick;
			this.fastDataListView1.CellEditTabChangesRows = true;
			this.fastDataListView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.MainColumn});
			this.fastDataListView1.DataSource = null;
			this.fastDataListView1.Font = new System.Drawing.Font("Courier New", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.fastDataListView1.FullRowSelect = true;
			this.fastDataListView1.LabelEdit = true;
			this.fastDataListView1.LabelWrap = false;
			this.fastDataListView1.Location = new System.Drawing.Point(13, 44);
			this.fastDataListView1.Name = "fastDataListView1";
			this.fastDataListView1.SelectedColumnTint = System.Drawing.Color.FromArgb(((int)(((byte)(15)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(225)))));
			this.fastDataListView1.ShowGroups = false;
			this.fastDataListView1.ShowItemToolTips = true;
			this.fastDataListView1.Size = new System.Drawing.Size(722, 206);
			this.fastDataListView1.TabIndex = 1;
			this.fastDataListView1.UseAlternatingBackColors = true;
			this.fastDataListView1.UseCellFormatEvents = true;
			this.fastDataListView1.UseCompatibleStateImageBehavior = false;
			this.fastDataListView1.View = System.Windows.Forms.View.List;
			this.fastDataListView1.VirtualMode = true;
			this.fastDataListView1.CellEditFinishing += new BrightIdeasSoftware.CellEditEventHandler(this.fastDataListView1_CellEditFinishing);
			this.fastDataListView1.FormatRow += new System.EventHandler<BrightIdeasSoftware.FormatRowEventArgs>(this.fastDataListView1_FormatRow);
			this.fastDataListView1.AfterLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.fastDataListView1_AfterUncaughtLabelEdit);
			this.fastDataListView1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.fastDataListView1_KeyDown);
			// 
			// MainColumn
			// 
			this.MainColumn.AspectName = "Path";
			this.MainColumn.FillsFreeSpace = true;
			this.MainColumn.Groupable = false;
			this.MainColumn.Hideable = false;
			this.MainColumn.IsTileViewColumn = true;
			this.MainColumn.Text = "Paths";
			this.MainColumn.Width = 100;
			// 
			// textBox2
			// 
			this.textBox2.Font = new System.Drawing.Font("Courier New", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.textBox2.Location = new System.Drawing.Point(13, 12);
			this.textBox2.Name = "textBox2";
			this.textBox2.Size = new System.Drawing.Size(93, 24);
			this.textBox2.TabIndex = 2;
			this.textBox2.Text = "PATH";
			this.textBox2.TextChanged += new System.EventHandler(this.textBox2_TextChanged);
			this.textBox2.Validated += new System.EventHandler(this.textBox2_Validated);
			// 
			// PathEticMainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(747, 262);
			this.Controls.Add(this.textBox2);
			this.Controls.Add(this.fastDataListView1);
			this.Controls.Add(this.textBox1);
			this.KeyPreview = true;
			this.MaximumSize = new System.Drawing.Size(1763, 1300);
			this.MinimumSize = new System.Drawing.Size(300, 300);
			this.Name = "PathEticMainForm";
			this.Text = "pathetic - a path list editor";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PathEticMainForm_FormClosing);
			this.Load += new System.EventHandler(this.PathEticMainForm_Load);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.PathEticMainForm_KeyDown);
			((System.ComponentModel.ISupportInitialize)(this.fastDataListView1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
