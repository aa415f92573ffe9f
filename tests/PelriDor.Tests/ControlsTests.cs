using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using IxtaVik;
using Xunit;

// Windows Forms under Mono keeps its state per thread and needs a display (DISPLAY, see .ci/run).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelriDor.Tests
{
    public class TzButtonEditTests
    {
        internal class Edit : TzButtonEdit
        {
            public TextBox Box { get { return m_Edit; } }

            public void Index()
            {
                CreateSearchIndexes();
            }
        }

        internal static readonly string[][] Cities =
        {
            new[] { "Luzern", "LU" }, new[] { "Bern", "BE" }, new[] { "Lugano", "TI" }, new[] { "Zürich", "ZH" }, new[] { "Zug", "ZG" },
        };

        internal static T Make<T>(T edit) where T : TzButtonEdit
        {
            TzColumn name = new TzColumn("Name");
            TzColumn canton = new TzColumn("Canton");
            edit.Columns.Add(name, -1);
            edit.Columns.Add(canton, -1);
            edit.AddSearchColumn(name);
            edit.AddSearchColumn(canton);
            edit.DefaultColumnIndex = 0;
            for (int i = 0; i < Cities.Length; i++)
            {
                TzRow row = edit.NewItem(new TzDataRow { ID = i + 1 });
                row["Name"].Value = Cities[i][0];
                row["Canton"].Value = Cities[i][1];
                edit.Items.Add(row);
            }
            return edit;
        }

        [Fact]
        public void TypingCompletesFromTheSearchColumnsAndUpDownStepInNameOrder()
        {
            using (Edit edit = Make(new Edit()))
            {
                int changes = 0;
                edit.SelectedItemChanged += (s, e) => changes++;
                edit.Index();

                edit.Box.Text = "Lu";
                Assert.Equal("Lugano", edit.EditText);
                Assert.Equal(2, edit.Box.SelectionStart);
                Assert.Equal(4, edit.Box.SelectionLength);
                Assert.Equal(3, ((TzDataRow)edit.Value).ID);

                // The second search column completes with its own text.
                edit.Box.Text = "zh";
                Assert.Equal("ZH", edit.EditText);
                Assert.Equal("Zürich", edit.SelectedItem["Name"].StringTrimValue);

                edit.SelectPrevItem();
                Assert.Equal("Zug", edit.EditText);
                edit.SelectNextItem();
                edit.SelectNextItem();
                Assert.Equal("Zürich", edit.EditText);

                edit.Box.Text = "x";
                Assert.Null(edit.SelectedItem);
                Assert.Equal(5, changes);
            }
        }

        [Fact]
        public void CopyToGivesTheTargetTheListAndTheSearch()
        {
            using (Edit source = Make(new Edit()))
            using (Edit target = new Edit())
            {
                source.CopyTo(target);
                Assert.Equal(5, target.Items.Count);
                Assert.Equal(0, target.DefaultColumnIndex);
                Assert.Equal("Bern", target.SetValue("be")["Name"].StringTrimValue);
            }
        }

        [Theory]
        [InlineData("Bern", "Bern", null, null, false, false, false)]
        [InlineData("!Bern", "Bern", null, null, false, true, false)]
        [InlineData("=Bern", "Bern", null, null, true, false, false)]
        [InlineData(">B", null, "B", null, false, false, false)]
        [InlineData(">=B", null, "B", null, true, false, false)]
        [InlineData("<L", null, null, "L", false, false, false)]
        [InlineData("B - L", null, "B", "L", true, false, false)]
        [InlineData("!", null, null, null, false, true, true)]
        [InlineData("", "", null, null, false, false, false)]
        public void ParseFilterReadsEachForm(string text, string value, string min, string max, bool isEqual, bool isInvert, bool isEmpty)
        {
            using (TzButtonEdit edit = new TzButtonEdit())
            {
                object v = null, mn = null, mx = null;
                bool eq = false, inv = false, empty = false;
                Assert.True(edit.ParseFilter(text, ref v, ref mn, ref mx, ref eq, ref inv, ref empty));
                Assert.Equal(new object[] { value, min, max, isEqual, isInvert, isEmpty }, new object[] { v, mn, mx, eq, inv, empty });
            }
        }

        [Fact]
        public void TheEditFiltersAGridColumn()
        {
            using (TzButtonEdit filter = new TzButtonEdit())
            using (TzGrid grid = new TzGrid())
            {
                TzColumn name = new TzColumn("Name");
                grid.Columns.Add(name, -1);
                foreach (string[] city in Cities)
                {
                    TzRow row = grid.NewRow();
                    row[name].Value = city[0];
                    grid.Rows.Add(row);
                }
                filter.EditText = "B-Lugano";
                grid.Filter(name, filter.FilterControl);
                Assert.Equal("Bern,Lugano", string.Join(",", grid.Rows.Cast<TzRow>().Where(r => r.Visible).Select(r => r[name].StringTrimValue)));
            }
        }

        [Fact]
        public void TheDialogInRecordModeReturnsTheChosenRecord()
        {
            using (Form host = new Form())
            using (Edit edit = Make(new Edit { IsUsualForm = false }))
            {
                host.Controls.Add(edit);
                host.Show();
                int updates = 0;
                edit.UpdateDataHandler = () => updates++;
                Dialogs.WhenOpen<TzButtonEditForm>(form =>
                {
                    Dialogs.Find<TextBox>(form).Text = "Zü";
                    ((Button)form.AcceptButton).PerformClick();
                });
                edit.ShowEditForm();
                Assert.Equal(1, updates);
                Assert.Equal(4, ((TzDataRow)edit.Value).ID);
                Assert.Equal("Zürich", edit.EditText);
            }
        }

        [Fact]
        public void TheButtonKeepsItsShareOfTheWidth()
        {
            using (TzButtonEdit edit = new TzButtonEdit())
            {
                Control button = edit.Controls["Button"];
                Assert.Equal(75, button.Width);
                edit.Width = 300;
                Assert.Equal(150, button.Width);
            }
        }

        [Fact]
        public void WithNoDefaultColumnAFoundRowIsSelected()
        {
            using (Edit edit = Make(new Edit()))
            {
                edit.DefaultColumnIndex = -1;
                edit.Index();
                edit.Box.Text = "Lu";
                Assert.Equal(3, ((TzDataRow)edit.Value).ID);
                Assert.Equal("Lugano", edit.EditText);
            }
        }
    }

    /// <summary>
    /// Runs an action on the modal dialog of a type once it is shown; a dialog still open two
    /// seconds later is closed, so a failing test does not hang.
    /// </summary>
    internal static class Dialogs
    {
        public static void WhenOpen<T>(Action<T> action, int delay = 300) where T : Form
        {
            Timer timer = new Timer { Interval = delay };
            int ticks = 0;
            timer.Tick += (s, e) =>
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null && ++ticks < 20)
                    return;
                timer.Dispose();
                if (form == null)
                    return;
                action(form);
                Timer guard = new Timer { Interval = 2000 };
                guard.Tick += (s2, e2) => { guard.Dispose(); if (!form.IsDisposed && form.Visible) form.DialogResult = DialogResult.Abort; };
                guard.Start();
            };
            timer.Start();
        }

        public static T Find<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T found = c as T ?? Find<T>(c);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    public class TableButtonEditTests
    {
        internal class Combo : TableButtonEditTextBox
        {
            public Combo(TableButtonEdit parent) : base(parent)
            {
            }

            public void Draw(int index)
            {
                using (Bitmap bitmap = new Bitmap(100, 20))
                using (Graphics g = Graphics.FromImage(bitmap))
                    OnDrawItem(new DrawItemEventArgs(g, Font, new Rectangle(0, 0, 100, 20), index, DrawItemState.None));
            }
        }

        internal class Grid : TableButtonEditGridView
        {
            public Grid()
            {
                Columns.Add("ID", "ID");
                Columns.Add("Name", "Name");
                Rows.Add(null, "Aubert");
                Rows.Add(2, "Meier");
                Rows.Add(3, "Dufour");
                Rows[2].Selected = true;
            }

            public void ClickHeader(int column)
            {
                OnColumnHeaderMouseClick(new DataGridViewCellMouseEventArgs(column, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)));
            }
        }

        private static TableButtonEdit Make()
        {
            DataTable table = new DataTable();
            table.Columns.Add("ID", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Disabled", typeof(bool));
            string[] names = { "Aubert", "Dufour", "Dubois", "Keller", "Meier" };
            for (int i = 0; i < names.Length; i++)
                table.Rows.Add(i + 1, names[i], names[i] == "Dubois" || names[i] == "Meier");
            TableButtonEdit edit = new TableButtonEdit { DisabledColumn = "Disabled" };
            edit.Columns.Add("Name", "Name");
            edit.DataTable = table;
            return edit;
        }

        [Fact]
        public void FindRowsMatchesThePrefixInColumnOrder()
        {
            using (TableButtonEdit edit = Make())
            {
                Assert.Equal(new[] { "Dubois", "Dufour" }, edit.FindRows("Name", "du").Select(r => (string)r["Name"]));
                Assert.Empty(edit.FindRows("Name", "x"));
                Assert.Equal(3, edit.FindIndexById("4"));
            }
        }

        [Fact]
        public void UpDownStepOverDisabledRows()
        {
            using (TableButtonEdit edit = Make())
            {
                int changes = 0;
                edit.SelectedItemChanged += (s, e) => changes++;
                Assert.True(edit.SelectNextItem());
                Assert.True(edit.SelectNextItem());
                Assert.True(edit.SelectNextItem());
                Assert.Equal("Keller", edit.SelectedRow["Name"]);
                Assert.Equal(4, edit.SelectedDataID);
                Assert.False(edit.SelectNextItem());
                Assert.True(edit.SelectPrevItem());
                Assert.Equal("Dufour", edit.SelectedRow["Name"]);
                Assert.Equal(4, changes);
            }
        }

        [Fact]
        public void TypingInTheDialogAndOkChooseTheFoundRow()
        {
            using (Form host = new Form())
            using (TableButtonEdit edit = Make())
            {
                host.Controls.Add(edit);
                host.Show();
                edit.SelectedIndex = 0;
                Dialogs.WhenOpen<TableButtonEditForm>(form =>
                {
                    Dialogs.Find<TzTextBox>(form).Text = "Duf";
                    Dialogs.WhenOpen<TableButtonEditForm>(f => ((Button)f.AcceptButton).PerformClick(), 700);
                });
                edit.ShowEditForm(null);
                Assert.Equal("Dufour", edit.SelectedRow["Name"]);
            }
        }

        [Fact]
        public void TheComboDrawsNoItemWhenNoneIsSelected()
        {
            using (TableButtonEdit edit = Make())
            using (Combo combo = new Combo(edit))
                combo.Draw(-1);
        }

        [Fact]
        public void AHeaderClickKeepsTheSelectedRowPastAnEmptyFirstCell()
        {
            using (Grid grid = new Grid())
            {
                grid.ClickHeader(1);
                Assert.Equal(SortOrder.Ascending, grid.SortOrder);
                Assert.Equal("Dufour", grid.SelectedRows[0].Cells[1].Value);
            }
        }

        [Fact]
        public void AClickOnAHeaderThatDoesNotSortKeepsTheSelection()
        {
            using (Grid grid = new Grid())
            {
                grid.Columns[0].SortMode = DataGridViewColumnSortMode.NotSortable;
                grid.ClickHeader(0);
                Assert.Equal("Dufour", grid.SelectedRows[0].Cells[1].Value);
            }
        }
    }

    public class JokerTests
    {
        private static readonly DateTime fyBegin = new DateTime(2025, 4, 1), fyEnd = new DateTime(2026, 3, 31);
        private readonly TzDateTimeJokerManager manager = new TzDateTimeJokerManager(fyBegin, fyEnd);

        [Theory]
        [InlineData("FYB", 0, 0)]
        [InlineData("fyb + 10", 10, 0)]
        [InlineData("FYE-1M", -1, 1)]
        [InlineData("FYB+1Y", 1, 2)]
        public void GetDateResolvesAgainstTheFiscalYear(string joker, int n, int unit)
        {
            DateTime date;
            Assert.True(manager.GetDate(joker, out date));
            DateTime start = joker.StartsWith("FYE") ? fyEnd : fyBegin;
            Assert.Equal(unit == 0 ? start.AddDays(n) : unit == 1 ? start.AddMonths(n) : start.AddYears(n), date);
        }

        [Fact]
        public void TodayFixedDatesAndInvalidJokers()
        {
            DateTime date;
            Assert.True(manager.GetDate("T-1", out date));
            Assert.Equal(DateTime.Today.AddDays(-1), date);
            Assert.True(manager.GetDate(manager.GetString(new DateTime(2025, 7, 15)), out date));
            Assert.Equal(new DateTime(2025, 7, 15), date);
            Assert.False(manager.GetDate("X+1", out date));
            Assert.False(manager.GetDate("", out date));
        }

        [Fact]
        public void TryToChangeJokerKeepsTheBaseAndUnit()
        {
            string joker = null;
            Assert.True(manager.TryToChangeJoker(fyBegin.AddDays(3), "FYB+1", ref joker));
            Assert.Equal("FYB+3", joker);
            Assert.True(manager.TryToChangeJoker(fyEnd.AddMonths(-2), "FYE-1M", ref joker));
            Assert.Equal("FYE-2M", joker);
            Assert.False(manager.TryToChangeJoker(fyEnd.AddDays(-3), "FYE-1M", ref joker));
            Assert.False(manager.TryToChangeJoker(fyEnd, "31.03.2026", ref joker));
        }

        [Fact]
        public void TheJokerControlFollowsItsJokerAndRebuildsItFromAnEditedDate()
        {
            DateTime oldBegin = TzGridDatePicker.DateFYBegin, oldEnd = TzGridDatePicker.DateFYEnd;
            TzGridDatePicker.DateFYBegin = fyBegin;
            TzGridDatePicker.DateFYEnd = fyEnd;
            try
            {
                using (TzDateTimeJoker control = new TzDateTimeJoker())
                {
                    control.SetJoker("FYB+1M");
                    Assert.Equal(new DateTime(2025, 5, 1), control.Value.Date);
                    control.Value = new DateTime(2025, 7, 1);
                    Assert.Equal("FYB+3M", control.Joker);
                    control.Value = new DateTime(2025, 7, 2);
                    Assert.Equal("02.07.2025", control.Joker);
                }
            }
            finally
            {
                TzGridDatePicker.DateFYBegin = oldBegin;
                TzGridDatePicker.DateFYEnd = oldEnd;
            }
        }
    }
}
