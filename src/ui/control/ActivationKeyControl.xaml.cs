/*
 * User control for entering an activation key, either in one combined box or split across five
 * boxes of 5, 5, 5, 5 and 6 characters, chosen by DataManagement.CombineKey when the control is
 * built. Preview handlers keep out non-alphanumeric characters and spaces. The text-changed
 * handler trims bad insertions, moves focus on to the next box and assembles the key with
 * getActivationKey. It then checks the key with KeyManagement.validate_activecode, toggles the
 * error indicators and raises ValidationKeyChanged. The paste handler spreads cleaned clipboard
 * text over the five boxes, and clearTextBoxKey empties all six boxes.
 */
using dalnenix.lc.utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace dalnenix.lc.ui.control
{
    // 认证码文本框。
    // 认证码格式可分为：单文本框输入与分割文本框输入两种，由配置项指定。
    public partial class ActivationKeyControl : UserControl
    {
        /// <summary>
        /// In split mode isValid is true only for a complete 26-character key that passes
        /// validation; in combined mode it is true whenever the box is non-empty.
        /// </summary>
        public delegate void KeyChangedHandler(object sender, bool isValid);
        public event KeyChangedHandler ValidationKeyChanged;

        public ActivationKeyControl()
        {
            InitializeComponent();

            // 给TextBox添加事件处理函数。
            TextCompositionManager.AddPreviewTextInputStartHandler(textBoxKey1, this.textBoxKey_PreviewTextInput);
            TextCompositionManager.AddPreviewTextInputStartHandler(textBoxKey2, this.textBoxKey_PreviewTextInput);
            TextCompositionManager.AddPreviewTextInputStartHandler(textBoxKey3, this.textBoxKey_PreviewTextInput);
            TextCompositionManager.AddPreviewTextInputStartHandler(textBoxKey4, this.textBoxKey_PreviewTextInput);
            TextCompositionManager.AddPreviewTextInputStartHandler(textBoxKey5, this.textBoxKey_PreviewTextInput);
            // Space is blocked at key-down, separately from the text-input filter below.
            textBoxKey1.PreviewKeyDown += new KeyEventHandler(textBoxKey_PreviewKeyDown);
            textBoxKey2.PreviewKeyDown += new KeyEventHandler(textBoxKey_PreviewKeyDown);
            textBoxKey3.PreviewKeyDown += new KeyEventHandler(textBoxKey_PreviewKeyDown);
            textBoxKey4.PreviewKeyDown += new KeyEventHandler(textBoxKey_PreviewKeyDown);
            textBoxKey5.PreviewKeyDown += new KeyEventHandler(textBoxKey_PreviewKeyDown);

            // 一般的验证码格式。
            stackPanelSeperateKey.Visibility = DataManagement.CombineKey ? Visibility.Collapsed : Visibility.Visible;
            stackPanelCombineKey.Visibility = DataManagement.CombineKey ? Visibility.Visible : Visibility.Collapsed;

            // 初始状态不显示最右侧的认证码状态。
            imageKeyResult.Visibility = Visibility.Hidden;
            // Hidden, unlike Collapsed, keeps their layout space, so showing them later does not
            // shift the boxes.
            textKeyResult.Visibility = Visibility.Hidden;
        }

        // 避免放入空格。
        void textBoxKey_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space) {
                e.Handled = true;
            }
        }

        // 检查认证码文本。
        void textBoxKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            // 统一格式的认证码。
            if (textBoxCombineKey == textBox) {
                // Combined mode reports only non-emptiness, runs no validation and never touches
                // the error indicators.
                if (ValidationKeyChanged != null)
                    ValidationKeyChanged(this, textBoxCombineKey.Text.Length > 0);
                return;
            }

            // 每个输入框的位数限制。
            // 最后一个字符串为6，其余均为5。
            int maxLength = (textBoxKey5 == textBox) ? 6:5;

            // 限制只有输入的字符可用。
            var changes = new TextChange[e.Changes.Count];
            // Only the first change is examined.
            e.Changes.CopyTo(changes, 0);
            int offset = changes[0].Offset;
            if (changes[0].AddedLength > 0) {
                // Undoes an insertion that brought in a non-alphanumeric character or went over
                // the limit, with the caret put back at the insertion point. Example: a full box
                // "ABCDE" receiving "X" at offset 2 becomes "ABXCDE", length 6, so one character
                // at 2 is removed, giving "ABCDE". Setting Text raises this handler again with a
                // pure removal, which passes through.
                if (Regex.IsMatch(textBox.Text, "[^a-zA-Z0-9]") || textBox.Text.Length > maxLength) {
                    textBox.Text = textBox.Text.Remove(offset, changes[0].AddedLength);
                    textBox.Select(offset, 0);
                }
            }

            // 当当前文本框的位数到达限制后，将焦点移到下一个文本框。
            if (textBox.Text.Length >= maxLength) {
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                if (textBox != null && textBox != textBoxKey5) {
                    textBox.MoveFocus(tRequest);
                }
            }

            // 将认证码输出。
            string key = getActivationKey();
            // An incomplete key comes back empty, so the indicators stay hidden and listeners
            // receive false.
            bool isValid = KeyManagement.validate_activecode(key);
            imageKeyResult.Visibility = (key.Length > 0 && !isValid) ? Visibility.Visible : Visibility.Hidden;
            textKeyResult.Visibility = (key.Length > 0 && !isValid) ? Visibility.Visible : Visibility.Hidden;
            if (ValidationKeyChanged != null)
                ValidationKeyChanged(this, key.Length>0 && isValid);
        }
        /// <summary>
        /// Combined mode returns the raw text unchanged, including its case. Split mode joins the
        /// boxes, strips non-alphanumerics and requires exactly 26 characters (4×5+6), otherwise it
        /// returns "". Example: "abcde","FGHIJ","KLMNO","PQRST","UVWXYZ" gives
        /// "ABCDE-FGHIJ-KLMNO-PQRST-UVWXYZ".
        /// </summary>
        public string getActivationKey()
        {
            if (DataManagement.CombineKey)
                return textBoxCombineKey.Text;
            // 获取文本框中的认证码字符串。
            string activationKey = "";
            string activationText = textBoxKey1.Text + textBoxKey2.Text + textBoxKey3.Text + textBoxKey4.Text + textBoxKey5.Text;
            activationText = Regex.Replace(activationText, "[^a-zA-Z0-9]", "");
            if (activationText.Length != 26) {
                return activationKey;
            }

            // 每5个字符为一组，用横线分割，组合为认证码。
            activationKey = activationText.Substring(0, 5);
            activationKey += "-" + activationText.Substring(5, 5);
            activationKey += "-" + activationText.Substring(10, 5);
            activationKey += "-" + activationText.Substring(15, 5);
            activationKey += "-" + activationText.Substring(20, 6);
            // Upper-casing happens only here, so split-mode keys are always upper case.
            return activationKey.ToUpper();
        }

        // 粘贴的处理。
        void textBoxKey_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // The cleaned text fills the boxes in order from the first box, whichever box received
            // the paste. Example: "abcdefghijkl" sets box1 "abcde", box2 "fghij" and box3 "kl",
            // and leaves boxes 4 and 5 as they were. Characters after the 26th are dropped.
            if (e.DataObject.GetDataPresent(typeof(string))) {
                string dataStr = (string)e.DataObject.GetData(typeof(string));
                dataStr = Regex.Replace(dataStr, "[^a-zA-Z0-9]", "");
                // 分离文字，输出到各文本框中。
                if (dataStr.Length > 0) {
                    if (dataStr.Length < 5) {
                        this.textBoxKey1.Text = dataStr;
                    }
                    else {
                        this.textBoxKey1.Text = dataStr.Substring(0, 5);
                    }
                }
                if (dataStr.Length > 5) {
                    if (dataStr.Length < 10) {
                        this.textBoxKey2.Text = dataStr.Substring(5);
                    }
                    else {
                        this.textBoxKey2.Text = dataStr.Substring(5, 5);
                    }
                }
                if (dataStr.Length > 10) {
                    if (dataStr.Length < 15) {
                        this.textBoxKey3.Text = dataStr.Substring(10);
                    }
                    else {
                        this.textBoxKey3.Text = dataStr.Substring(10, 5);
                    }
                }
                if (dataStr.Length > 15) {
                    if (dataStr.Length < 20) {
                        this.textBoxKey4.Text = dataStr.Substring(15);
                    }
                    else {
                        this.textBoxKey4.Text = dataStr.Substring(15, 5);
                    }
                }
                if (dataStr.Length > 20) {
                    if (dataStr.Length < 26) {
                        this.textBoxKey5.Text = dataStr.Substring(20);
                    }
                    else {
                        this.textBoxKey5.Text = dataStr.Substring(20, 6);
                    }
                }
            }
            // Cancels the built-in paste in every case, including non-string data, so only the
            // assignments above ever change the text.
            e.CancelCommand();
        }

        // 文本框的输入限制。
        void textBoxKey_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any composition that contains a non-alphanumeric character.
            var textBox = sender as TextBox;
            // 限制输入字母和数字。
            if (Regex.IsMatch(e.Text, "[^a-zA-Z0-9]")) {
                e.Handled = true;
                return;
            }

            // 每个输入框的位数限制。
            // 最后一个字符串为6，其余均为5。
            int maxLength = (textBoxKey5 == textBox) ? 6:5;

            // When the box is already full, focus moves on and the keystroke is swallowed, not
            // carried over. Example: a sixth character typed into box1 sends focus to box2 but is
            // lost. Unlike the text-changed handler, this also moves focus out of the full last
            // box.
            if (textBox.Text.Length >= maxLength) {
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                if (textBox != null) {
                    textBox.MoveFocus(tRequest);
                }
                e.Handled = true;
            }
        }

        // 清空认证码。
        public void clearTextBoxKey()
        {
            // Resets both layouts, whichever one is shown.
            textBoxKey1.Text = "";
            textBoxKey2.Text = "";
            textBoxKey3.Text = "";
            textBoxKey4.Text = "";
            textBoxKey5.Text = "";
            textBoxCombineKey.Text = "";
        }
    }
}
