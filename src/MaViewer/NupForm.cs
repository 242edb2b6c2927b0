/*
 * Shows a modeless popup with a 5×5 grid of buttons for picking a column and row count by hovering
 * and clicking. ShowPopupAsync stores zero-based highlight bounds in w and h, shows the form, and
 * awaits a TaskCompletionSource that FormClosed completes. Hovering moves the bounds and recolours
 * the grid, clicking stores one-based counts and closes with OK, and losing activation closes with
 * Cancel. After a Cancel, w and h keep the last zero-based bounds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MaViewer
{
    public class NupForm : Form
    {
        /// <summary>
        /// 横数
        /// </summary>
        public int w;
        /// <summary>
        /// 縦数
        /// </summary>
        public int h;
        private TaskCompletionSource<DialogResult> _tcs;
        public async Task<DialogResult> ShowPopupAsync(IWin32Window owner, int initW, int initH)
        {
            // Callers pass counts, but SetColor compares zero-based indices, so one is subtracted;
            // initW 3 lights columns 0 to 2.
            w = initW - 1;
            h = initH - 1;
            SetColor();
            // 非同期結果を待つための TaskCompletionSource
            _tcs = new TaskCompletionSource<DialogResult>();
            // 閉じられたときに Task に結果をセット
            this.FormClosed += (s, e) =>
            {
                // A close without a choice leaves DialogResult as None, which is reported as
                // Cancel so the awaiting caller always gets a definite answer.
                _tcs.TrySetResult(this.DialogResult == DialogResult.None ? DialogResult.Cancel : this.DialogResult);
            };
            // モードレスとして表示
            this.Show(owner);
            // 親ウィンドウの Activated でクローズしているため、自前でフォーカスしておく
            this.Activate();
            // 結果を待ち受けて返す
            return await _tcs.Task;
        }
        /// <summary>
        /// コンポーネントが必要とする変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        int maxW=5;
        List<Button> list=new List<Button>();
        public NupForm()
        {

            InitializeComponent();
            int ww = 40;
            int hh = 40;
            // Replaces the designer's ClientSize so the 40-pixel buttons exactly fill a 200×200
            // area.
            ClientSize = new Size(ww * maxW, hh * maxW);

            for (int i = 0; i < maxW; i++)
            {
                // SetColor recovers the column and row from the list index with maxW.
                for (int j = 0; j < maxW; j++)
                {
                    // For-loop variables are shared across iterations, so capturing i or j
                    // directly would give every handler maxW; these copies hold this button's row
                    // and column.
                    int btnh = i;
                    int btnw = j;
                    Button button = new Button();
                    button.Top = i * hh;
                    button.Left = j * ww;
                    button.Width = ww;
                    button.Height = hh;
                    button.MouseEnter += (s, e) =>
                    {
                        w = btnw;
                        h = btnh;
                        SetColor();
                    };
                    button.MouseClick += (s, e) =>
                    {
                        // The click reports one-based counts, so the third column and second row
                        // give w 3 and h 2.
                        w = btnw+1;
                        h = btnh+1;
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    };
                    list.Add(button);
                    Controls.Add(button);
                }
            }
            SetColor();
        }
        void SetColor()
        {
            for (int i = 0; i < list.Count(); i++)
            {
                int aw = i % maxW;
                int ah = i / maxW;                
                // Lights the top-left rectangle: index 7 is column 2, row 1, so it is lit when w
                // is at least 2 and h at least 1.
                if (aw <= w && ah <= h)
                {
                    list[i].BackColor = Color.LightBlue;
                }
                else
                {
                    list[i].BackColor = SystemColors.Control;
                }
            }
        }

        private void NupForm_Deactivate(object sender, EventArgs e)
        {
            // BeginInvoke defers the close until the Deactivate handler has returned instead of
            // closing inside it.
            this.BeginInvoke(new Action(() => {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            }));
        }

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージド リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            // components is never assigned in this class, so only the base disposal runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // NupForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(360, 243);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NupForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Nup Select";
            this.Deactivate += new System.EventHandler(this.NupForm_Deactivate);
            this.ResumeLayout(false);

        }

        #endregion


    }
}
