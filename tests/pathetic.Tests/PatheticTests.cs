/*
 * Tests drive the main form through its named controls, and call its non-public handlers by
 * reflection. Most tests open a form and type a semicolon-separated list into textBox1. They then
 * read the rows the FastDataListView shows, with their colours and tooltips, and the text written
 * back after an edit or a delete. Answering closes message boxes from a timer, so the save prompts
 * can run without a user. The last test checks PathListModel on its own, with no form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BrightIdeasSoftware;
using Xunit;

namespace IxsaRex.pathetic
{
	public class PatheticTests
	{
		/// <summary>
		/// The temp folder is a folder that exists on any machine, so rows built from it are not
		/// flagged as missing.
		/// </summary>
		static readonly string Tmp = Path.GetTempPath();

		// The form as Program creates it, shown so that Load runs.
		static PathEticMainForm Open()
		{
			var form = new PathEticMainForm();
			form.Show();
			return form;
		}

		static T Find<T>(Form form, string name) where T : Control
		{
			// Only direct children of the form are found by Name; a name that is not found gives
			// null, and the cast passes that null through.
			return (T)form.Controls[name];
		}

		// Sets the text box as a user types it; returns the list's rows.
		static List<ListViewItem> Rows(PathEticMainForm form, string text)
		{
			Find<TextBox>(form, "textBox1").Text = text;
			var list = Find<FastDataListView>(form, "fastDataListView1");
			// Each row is read by index up to VirtualListSize, so every item goes through
			// OnRetrieveVirtualItem and the FormatRow colouring.
			return Enumerable.Range(0, list.VirtualListSize).Select(i => list.Items[i]).ToList();
		}

		static object Call(object target, string method, params object[] args)
		{
			// The first non-public instance method with that name is taken, with no check of
			// overloads, so args must fit that one; a name with no such method makes First throw.
			return target.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
				.First(m => m.Name == method).Invoke(target, args);
		}

		// Runs action, answering each message box Yes where its text holds yes, else No; returns
		// the questions asked. Under Mono a message box is a form of its own, its text in
		// msgbox_text.
		static List<string> Answering(string yes, Action action)
		{
			var asked = new List<string>();
			// A Windows Forms timer ticks on this thread's message loop, so it fires only while
			// action pumps messages, as a modal message box does.
			using (var timer = new Timer { Interval = 100 })
			{
				timer.Tick += (s, e) =>
				{
					foreach (var box in Application.OpenForms.Cast<Form>()
						.Where(f => !(f is PathEticMainForm) && f.Tag == null).ToList())
					{
						var text = (string)box.GetType().GetField("msgbox_text",
							BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
						asked.Add(text);
						box.Tag = text;
						// Setting DialogResult closes the modal box with that answer; an empty yes
						// is contained in every text, so each box would then be answered Yes.
						box.DialogResult = text.Contains(yes) ? DialogResult.Yes : DialogResult.No;
					}
				};
				timer.Start();
				action();
			}
			return asked;
		}

		[Fact]
		public void LoadShowsTheUserValueOfPathUnchanged()
		{
			var form = Open();
			Assert.Equal("PATH", Find<TextBox>(form, "textBox2").Text);
			// An unset user PATH reads as null, which the form is expected to show as an empty
			// text box.
			Assert.Equal(Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "",
				Find<TextBox>(form, "textBox1").Text);
			Assert.False((bool)form.GetType().GetField("changed",
				BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
			form.Dispose();
		}

		[Fact]
		public void TextBecomesTrimmedRows()
		{
			var form = Open();
			var rows = Rows(form, Tmp + ";/usr ; /no/such;" + Tmp + ";");
			// Pieces are trimmed ("/usr " becomes "/usr"), the missing folder and the second Tmp
			// both stay, and the trailing semicolon gives a fifth, empty row.
			Assert.Equal(new[] { Tmp, "/usr", "/no/such", Tmp, "" }, rows.Select(r => r.Text));
			form.Dispose();
		}

		[Fact]
		public void MissingFoldersAreRedAndLaterDuplicatesOrange()
		{
			var form = Open();
			var rows = Rows(form, Tmp + ";/no/such;" + Tmp);
			// The first Tmp is not orange; only the later copy counts as redundant.
			Assert.NotEqual(Color.Orange, rows[0].ForeColor);
			Assert.Equal(Color.Red, rows[1].ForeColor);
			Assert.Equal("Directory does not exist", rows[1].ToolTipText);
			Assert.Equal(Color.Orange, rows[2].ForeColor);
			Assert.Equal("Entry redundant", rows[2].ToolTipText);
			form.Dispose();
		}

		[Fact]
		public void EditingARowRewritesTheText()
		{
			var form = Open();
			Rows(form, Tmp + ";/usr;/no/such");
			var list = Find<FastDataListView>(form, "fastDataListView1");
			// RowObject is the second model in DataSource, so "/var" is expected to replace
			// "/usr", the second piece.
			var edit = new CellEditEventArgs { RowObject = ((IList)list.DataSource)[1], NewValue = "/var" };
			// The handler is called directly, so no editor TextBox takes part and the result rests
			// only on the event arguments.
			Call(form, "fastDataListView1_CellEditFinishing", list, edit);
			Assert.Equal(Tmp + ";/var;/no/such", Find<TextBox>(form, "textBox1").Text);
			Assert.Equal("/var", list.Items[1].Text);
			form.Dispose();
		}

		[Fact]
		public void DeleteRemovesTheSelectedRows()
		{
			var form = Open();
			Rows(form, Tmp + ";/usr;/no/such;" + Tmp);
			var list = Find<FastDataListView>(form, "fastDataListView1");
			list.SelectedIndices.Add(1);
			list.SelectedIndices.Add(3);
			// OnKeyDown raises the list's KeyDown event as a real key press would; rows 1 and 3,
			// /usr and the second Tmp, go, which leaves two.
			Call(list, "OnKeyDown", new KeyEventArgs(Keys.Delete));
			Assert.Equal(Tmp + ";/no/such", Find<TextBox>(form, "textBox1").Text);
			Assert.Equal(2, list.VirtualListSize);
			form.Dispose();
		}

		[Fact]
		public void CtrlWAsksToSaveAndLogs()
		{
			var log = Path.Combine(Tmp, "pathetic.log");
			// The log in the temp folder may already hold lines from earlier runs, so only one
			// added line is expected.
			var before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
			var form = Open();
			Rows(form, Tmp);
			// Only a question that contains "update" is answered Yes; Ctrl+W reaches the form
			// through its OnKeyDown.
			var asked = Answering("update", () => Call(form, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.W)));
			Assert.Contains("Do you want to update the PATH variable?", asked);
			// Answering Yes is expected to close and dispose the form, so this test does not
			// dispose it itself.
			Assert.True(form.IsDisposed);
			var lines = File.ReadAllLines(log);
			Assert.Equal(before + 1, lines.Length);
			// The new last line should start with a bracketed stamp that has a space inside it,
			// followed by PATH=.
			Assert.Matches(@"^\[.+ .+\] PATH=", lines.Last());
		}

		[Fact]
		public void ClosingWithAnEmptyNameAsksNothing()
		{
			var form = Open();
			Find<TextBox>(form, "textBox2").Text = "";
			// An empty yes would answer Yes to any box that appeared, so the empty list shows that
			// no box appeared at all.
			Assert.Empty(Answering("", form.Close));
		}

		[Fact]
		public void ModelTrimsPiecesKeepsBlankMiddlesAndDropsTrailingSemicolons()
		{
			var model = new PathListModel { Text = " a ; ;b;;" };
			// " a ; ;b;;" splits into " a ", " ", "b", "", "", and trimming gives a, "", b, "",
			// ""; reading Text back drops the trailing empties to give "a;;b" but keeps the blank
			// between a and b.
			Assert.Equal(new[] { "a", "", "b", "", "" }, model.Entries.Select(e => e.Path));
			Assert.Equal("a;;b", model.Text);
		}
	}
}
