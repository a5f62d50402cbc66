using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkgroupSpeedMonitor.Tests
{
    /// <summary>
    /// The real Network Toolbox window, shown; Click presses a button and answers its prompts and
    /// file dialogs in turn from an Application.Idle handler.
    /// </summary>
    public sealed class Window : IDisposable
    {
        public readonly ToolboxForm Form = new ToolboxForm("Mocha");

        public readonly DataGridView Grid;

        public Window()
        {
            Form.Show();
            Grid = Form.Controls.OfType<DataGridView>().Single();
        }

        public string Log { get { return Form.Controls.OfType<TextBox>().Single().Text; } }

        /// <summary>
        /// The grid's rows, each as its cells' text joined by " | ".
        /// </summary>
        public List<string> Rows { get { return Grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join(" | ", r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)))).ToList(); } }

        public List<string> Click(string button, params string[] answers)
        {
            Queue<string> queue = new Queue<string>(answers);
            HashSet<Form> answered = new HashSet<Form>();
            EventHandler idle = (s, e) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (dialog == Form || !dialog.Visible || dialog.AcceptButton == null || !answered.Add(dialog)) continue;
                    // A prompt has one TextBox; in a Mono file dialog the "File name" ComboBox is the editable one.
                    Control box = (Control)All(dialog).OfType<TextBox>().FirstOrDefault() ?? All(dialog).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    box.Text = queue.Dequeue();
                    dialog.AcceptButton.PerformClick();
                }
            };
            Application.Idle += idle;
            try { Button(button).PerformClick(); }
            finally { Application.Idle -= idle; }
            Assert.Empty(queue);
            return Rows;
        }

        public Button Button(string text)
        {
            return All(Form).OfType<Button>().Single(b => b.Text == text);
        }

        /// <summary>
        /// Runs the action once from the message loop, as soon as the running job has added its first row.
        /// </summary>
        public void AtFirstRow(Action action)
        {
            bool posted = false;
            Grid.RowsAdded += (s, e) => { if (!posted) { posted = true; Form.BeginInvoke(action); } };
        }

        private static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        public void Dispose() { Form.Dispose(); }
    }
}
