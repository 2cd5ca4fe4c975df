/*
 * Modal dialog that edits one English/Chinese pair. It fills its two text boxes from the given
 * entry, or leaves them blank when the entry is null. OK validates the input before building a
 * fresh DictionaryEntry and closing with DialogResult.OK. Cancel closes without setting Entry, so
 * Entry is null unless the result was OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GHChinese
{
    /// <summary>
    /// 词条编辑对话框 - 传入 null 为添加，否则编辑该词条的副本；确定后结果在 Entry 中
    /// </summary>
    public class DictionaryEntryForm : Form
    {
        /// <summary>
        /// Kept only to carry IsNew over to the new entry; the passed object is never modified.
        /// </summary>
        private readonly DictionaryEntry original;
        private readonly TextBox txtEnglish;
        private readonly TextBox txtChinese;

        /// <summary>
        /// 确定后的词条（副本，不修改原词条）
        /// </summary>
        public DictionaryEntry Entry { get; private set; }

        public DictionaryEntryForm(DictionaryEntry entry)
        {
            original = entry;
            Text = entry == null ? "添加词条" : "编辑词条";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 130);

            Controls.Add(new Label { Text = "英文词条:", Location = new Point(12, 15), AutoSize = true });
            txtEnglish = new TextBox { Name = "txtEnglish", Location = new Point(90, 12), Width = 315, Text = entry?.English ?? "" };
            Controls.Add(txtEnglish);

            Controls.Add(new Label { Text = "中文翻译:", Location = new Point(12, 50), AutoSize = true });
            txtChinese = new TextBox { Name = "txtChinese", Location = new Point(90, 47), Width = 315, Text = entry?.Chinese ?? "" };
            Controls.Add(txtChinese);

            var btnOK = new Button { Name = "btnOK", Text = "确定", Location = new Point(240, 90), Size = new Size(80, 28) };
            // Cancel closes through its own DialogResult. OK has none, so Enter or a click runs
            // OnOK, which can refuse to close.
            var btnCancel = new Button { Name = "btnCancel", Text = "取消", Location = new Point(325, 90), Size = new Size(80, 28), DialogResult = DialogResult.Cancel };
            btnOK.Click += (s, e) => OnOK();
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        private void OnOK()
        {
            // Whitespace-only English counts as empty. The Chinese field may be left empty.
            if (string.IsNullOrWhiteSpace(txtEnglish.Text))
            {
                MessageBox.Show("英文词条不能为空", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtEnglish.Focus();
                return;
            }

            // Both texts are trimmed, and LastModified is reset to now even when nothing changed.
            // Adding (a null original) marks the entry IsNew.
            Entry = new DictionaryEntry
            {
                English = txtEnglish.Text.Trim(),
                Chinese = txtChinese.Text.Trim(),
                LastModified = DateTime.Now,
                IsNew = original?.IsNew ?? true
            };
            // Assigning DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }
    }
}
