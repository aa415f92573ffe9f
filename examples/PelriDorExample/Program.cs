using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using IxtaVik;
using PelriDor;

namespace PelriDorExample
{
    /// <summary>
    /// Shows each PelriDor control over a small table it makes; every event goes to the log box.
    /// </summary>
    public class ExampleForm : Form
    {
        private static readonly object[][] cities =
        {
            new object[] { "Luzern", "LU", 82000 }, new object[] { "Bern", "BE", 134000 },
            new object[] { "Basel", "BS", 173000 }, new object[] { "Zürich", "ZH", 421000 },
            new object[] { "Zug", "ZG", 30000 }, new object[] { "Lugano", "TI", 63000 },
            new object[] { "Genève", "GE", 203000 }, new object[] { "Chur", "GR", 37000 },
        };

        private readonly TextBox log = new TextBox();
        private readonly DataTable people = new DataTable("People");
        private int top = 10;

        public ExampleForm()
        {
            Text = "PelriDor example";
            ClientSize = new Size(760, 560);

            // Pick a record by typing, choose in the lookup dialog, copy the list to another edit.
            TzButtonEdit city = NewCityEdit(new TzButtonEdit());
            city.SelectedItemChanged += (s, e) => Log("City: " + (city.SelectedItem == null ? "(none)" : city.EditText));
            city.EnterClicked += (s, e) => Log("City: Enter");
            Add("City (TzButtonEdit)", city);
            TzButtonFixedEdit copy = new TzButtonFixedEdit { ButtonText = "..." };
            copy.SelectedItemChanged += (s, e) => Log("Copy: " + copy.EditText);
            Button copyButton = new Button { Text = "Copy list ->", Location = new Point(430, top - 30), Size = new Size(90, 23) };
            copyButton.Click += (s, e) => { city.CopyTo(copy); Log("Copied " + copy.Items.Count + " rows"); };
            Controls.Add(copyButton);
            copy.Location = new Point(530, top - 30);
            copy.Size = new Size(200, 23);
            copy.ButtonWidth = 30;
            Controls.Add(copy);

            // Record mode: the dialog returns a TzDataRow, which is also the value.
            TzButtonEdit record = NewCityEdit(new TzButtonEdit { IsUsualForm = false });
            record.UpdateDataHandler = () => Log("Record: UpdateDataHandler");
            record.SelectedItemChanged += (s, e) => Log("Record: " + (record.Value == null ? "(none)" : "ID " + ((TzDataRow)record.Value).ID + " " + record.EditText));
            Add("Record mode", record);

            // A TzButtonEdit as the filter of a grid column.
            TzGrid grid = new TzGrid { Size = new Size(300, 110), Name = "FilterGrid" };
            TzColumn name = new TzColumn("Name", "City", 120);
            grid.Columns.Add(name, -1);
            grid.Columns.Add(new TzColumn("Population"), -1);
            foreach (object[] c in cities)
            {
                TzRow row = grid.NewRow();
                row["Name"].Value = c[0];
                row["Population"].Value = c[2];
                grid.Rows.Add(row);
            }
            // With AutoComplete off the filter text stays when the edit loses focus.
            TzButtonEdit filter = new TzButtonEdit { ButtonText = "", AutoComplete = false };
            filter.EditTextChanged += (s, e) => grid.Filter(name, filter.FilterControl);
            Add("Filter (!x =x >x a-b)", filter);
            grid.Location = new Point(160, top);
            Controls.Add(grid);
            top += 120;

            // A TableButtonEdit over a DataTable, with a disabled row and a button menu.
            people.Columns.Add("ID", typeof(int));
            people.Columns.Add("Name", typeof(string));
            people.Columns.Add("City", typeof(string));
            people.Columns.Add("Disabled", typeof(bool));
            string[] names = { "Aubert", "Dubois", "Keller", "Meier", "Müller", "Dufour", "Weber" };
            for (int i = 0; i < names.Length; i++)
                people.Rows.Add(i + 1, names[i], cities[i][0], i == 2);
            TableButtonEdit person = new TableButtonEdit { Width = 260, DisabledColumn = "Disabled" };
            person.Columns.Add("Name", "Name", 60);
            person.Columns.Add("City", "City", 40);
            person.DataTable = people;
            person.SelectedItemChanged += (s, e) => Log("Person: " + (person.SelectedRow == null ? "(none)" : person.SelectedRow["Name"] + " (ID " + person.SelectedDataID + ")"));
            person.NewDataRequested += fromDialog =>
            {
                people.Rows.Add(people.Rows.Count + 1, "New person " + (people.Rows.Count + 1), "Bern", false);
                person.DataTable = people;
                person.SelectedIndex = people.Rows.Count - 1;
                Log("Person: new record, from the dialog: " + fromDialog);
            };
            person.PropertiesRequested += (id, fromDialog) => Log("Person: properties of ID " + id);
            person.DataRefreshing += (s, e) => { person.DataTable = people; Log("Person: refreshed"); };
            TzMenuItem newItem = new TzMenuItem { Text = "New" };
            newItem.Click += (s, e) => { if (person.EditForm != null) person.EditForm.NewClick(); else person.NewData(false); };
            TzMenuItem propItem = new TzMenuItem { Text = "Properties" };
            propItem.Click += (s, e) => { if (person.EditForm != null) person.EditForm.PropertiesClick(); else person.GetProperties(person.SelectedDataID, false); };
            person.DropDownItems.Add(newItem);
            person.DropDownItems.Add(propItem);
            Add("Person (TableButtonEdit)", person);

            // Date jokers.
            TzDateTimeJoker date = new TzDateTimeJoker();
            date.SetJoker("T+1");
            date.ValueChanged += (s, e) => Log("Date: " + date.Value.ToString("dd.MM.yyyy") + " joker " + date.Joker);
            Add("Date (TzDateTimeJoker)", date);
            TzDatesFromToJoker range = new TzDatesFromToJoker { Location = new Point(10, top - 33) };
            range.SetFiscalYear(TzGridDatePicker.DateFYBegin, TzGridDatePicker.DateFYEnd);
            range.DateFromJoker = "FYB";
            range.DateToJoker = "T";
            Controls.Add(range);
            top += 40;

            log.Multiline = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.ReadOnly = true;
            log.Location = new Point(10, top);
            log.Size = new Size(740, ClientSize.Height - top - 10);
            Controls.Add(log);
        }

        private TzButtonEdit NewCityEdit(TzButtonEdit edit)
        {
            edit.ButtonText = "...";
            edit.Caption = "Cities";
            TzColumn name = new TzColumn("Name", "City");
            TzColumn canton = new TzColumn("Canton", "Canton", 60);
            edit.Columns.Add(name, -1);
            edit.Columns.Add(canton, -1);
            edit.Columns.Add(new TzColumn("Population"), -1);
            edit.AddSearchColumn(name);
            edit.AddSearchColumn(canton);
            edit.DefaultColumnIndex = 0;
            for (int i = 0; i < cities.Length; i++)
                edit.Items.Add(edit.NewItem(new TzDataRow { ID = i + 1 }));
            for (int i = 0; i < cities.Length; i++)
                for (int j = 0; j < 3; j++)
                    edit.Items[i][j].Value = cities[i][j];
            return edit;
        }

        private void Add(string caption, Control control)
        {
            Controls.Add(new Label { Text = caption, Location = new Point(10, top + 3), Size = new Size(150, 20) });
            control.Location = new Point(160, top);
            TzButtonEdit edit = control as TzButtonEdit;
            if (edit != null)
            {
                edit.Width = 260;
                // An edit with no button text, the filter, shows no button.
                edit.ButtonWidth = edit.ButtonText != "" ? 30 : 0;
            }
            Controls.Add(control);
            top += 30;
        }

        private void Log(string text)
        {
            log.AppendText(text + Environment.NewLine);
            Console.WriteLine(text);
        }

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new ExampleForm());
        }
    }
}
