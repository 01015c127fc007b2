/*
 * Lists one column's filter predicates and lets the user add one, built from an operator and a
 * typed value, or remove the selected one. The list box holds a copy of the column's UIPredicates,
 * so edits touch nothing until OK. The operators offered come from GetOperators according to the
 * column type, and the first one is preselected.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using XEventsProfiler.XML;

namespace XEventsProfiler
{
    /// <summary>
    /// Edits the filters of one column. OK writes the list back to the column's UIPredicates,
    /// which Run in ColumnFilter folds into the session; Cancel leaves them as they were.
    /// </summary>
    public class ColumnPredicate : Form
    {
        private melretro_gridcolumnsColumn _column;

        public ColumnPredicate(event_sessionsEvent_session session, string column)
        {
            InitializeComponent();
            // The field keeps this column object so that buttonOK_Click writes back to the same
            // one the session holds.
            _column = session.Columns[column];
            this.Text = "Column Filter: " + column;
            this.comboBoxOperator.Items.AddRange(GetOperators(_column.type));
            // GetOperators never returns an empty array and the combo box is a drop-down list, so
            // an operator is always selected when Add is clicked.
            this.comboBoxOperator.SelectedIndex = 0;
            this.listBoxPredicates.Items.AddRange(_column.UIPredicates.ToArray());
        }

        /// <summary>
        /// Dates are compared by the client, numbers and text by the server's comparators.
        /// </summary>
        private static string[] GetOperators(melretro_column_type type)
        {
            // A datetime column gets only > and <, uint and long get four comparisons, and every
            // other type falls to default and gets like and not like.
            switch (type)
            {
                case melretro_column_type.datetime:
                    return new string[] { ">", "<" };
                case melretro_column_type.@uint:
                case melretro_column_type.@long:
                    return new string[] { "=", "!=", ">=", "<=" };
                default:
                    return new string[] { "like", "not like" };
            }
        }

        private void buttonAdd_Click(object sender, EventArgs e)
        {
            this.listBoxPredicates.Items.Add(new UIPredicate() { Operator = (string)this.comboBoxOperator.SelectedItem, Value = this.textBoxValue.Text });
        }

        private void buttonRemove_Click(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when no row is selected, so Remove then does nothing.
            if (this.listBoxPredicates.SelectedIndex >= 0)
            {
                this.listBoxPredicates.Items.RemoveAt(this.listBoxPredicates.SelectedIndex);
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Clearing first makes the column end with exactly the list's predicates, in list
            // order, including ones that were never changed.
            _column.UIPredicates.Clear();
            _column.UIPredicates.AddRange(this.listBoxPredicates.Items.Cast<UIPredicate>());
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        #region " UI Designer Generated "

        private System.ComponentModel.IContainer components;
        private ListBox listBoxPredicates;
        private ComboBox comboBoxOperator;
        private TextBox textBoxValue;
        private Button buttonAdd;
        private Button buttonRemove;
        private Button buttonOK;
        private Button buttonCancel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.listBoxPredicates = new System.Windows.Forms.ListBox();
            this.comboBoxOperator = new System.Windows.Forms.ComboBox();
            this.textBoxValue = new System.Windows.Forms.TextBox();
            this.buttonAdd = new System.Windows.Forms.Button();
            this.buttonRemove = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // listBoxPredicates
            // 
            this.listBoxPredicates.Location = new System.Drawing.Point(12, 12);
            this.listBoxPredicates.Name = "listBoxPredicates";
            this.listBoxPredicates.Size = new System.Drawing.Size(360, 95);
            this.listBoxPredicates.TabIndex = 0;
            // 
            // comboBoxOperator
            // 
            this.comboBoxOperator.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxOperator.Location = new System.Drawing.Point(12, 118);
            this.comboBoxOperator.Name = "comboBoxOperator";
            this.comboBoxOperator.Size = new System.Drawing.Size(80, 21);
            this.comboBoxOperator.TabIndex = 1;
            // 
            // textBoxValue
            // 
            this.textBoxValue.Location = new System.Drawing.Point(98, 118);
            this.textBoxValue.Name = "textBoxValue";
            this.textBoxValue.Size = new System.Drawing.Size(274, 20);
            this.textBoxValue.TabIndex = 2;
            // 
            // buttonAdd
            // 
            this.buttonAdd.Location = new System.Drawing.Point(12, 150);
            this.buttonAdd.Name = "buttonAdd";
            this.buttonAdd.Size = new System.Drawing.Size(75, 23);
            this.buttonAdd.TabIndex = 3;
            this.buttonAdd.Text = "Add";
            this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
            // 
            // buttonRemove
            // 
            this.buttonRemove.Location = new System.Drawing.Point(93, 150);
            this.buttonRemove.Name = "buttonRemove";
            this.buttonRemove.Size = new System.Drawing.Size(75, 23);
            this.buttonRemove.TabIndex = 4;
            this.buttonRemove.Text = "Remove";
            this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(216, 150);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 5;
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(297, 150);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 6;
            this.buttonCancel.Text = "Cancel";
            // 
            // ColumnPredicate
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(384, 185);
            this.Controls.Add(this.listBoxPredicates);
            this.Controls.Add(this.comboBoxOperator);
            this.Controls.Add(this.textBoxValue);
            this.Controls.Add(this.buttonAdd);
            this.Controls.Add(this.buttonRemove);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ColumnPredicate";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
