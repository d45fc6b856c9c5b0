using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Shows the suggestions of a DataProvider in a list under a text box while the user types.
    /// Up/Down move through the list, Enter or a click takes the chosen entry, Escape closes it.
    /// With a thesaurus box (the thesaurus search) the provider's thesaurus list is written into
    /// that box, and a search is run once when _callFillResult is set.
    /// </summary>
    public class AutoCompleteManager
    {
        private readonly TextBox _textBox;
        private readonly TextBox _theSaurusBox;
        private readonly bool _autoAppend;
        private readonly Popup _popup;
        private readonly ListBox _listBox;

        // Each lookup gets a number; a result that arrives after a newer lookup started is dropped.
        private int _requestId;
        private bool _settingText;
        private string _lastText = "";

        /// <summary>
        /// 1: text changes look up suggestions; 0: they are ignored (while code fills the box).
        /// </summary>
        public int callFunction = 1;

        /// <summary>
        /// Set before code fills the box: the next lookup also runs the search, once.
        /// </summary>
        public bool _callFillResult = false;

        public IAutoCompleteDataProvider DataProvider { get; set; }

        /// <summary>
        /// True: the provider is asked on a worker thread, so typing is not held up.
        /// </summary>
        public bool Asynchronous { get; set; }

        /// <summary>
        /// Whether the suggestion list is shown; it opens only while it has entries.
        /// </summary>
        public bool IsOpen
        {
            get { return _popup.IsOpen; }
            set { _popup.IsOpen = value && _listBox.Items.Count > 0; }
        }

        /// <summary>
        /// autoAppend: the rest of the first suggestion is typed ahead into the box, selected, so
        /// that typing on replaces it (used for the details values).
        /// </summary>
        public AutoCompleteManager(TextBox textBox, bool autoAppend)
            : this(textBox, null, autoAppend)
        {
        }

        public AutoCompleteManager(TextBox textBox, TextBox theSaurusBox)
            : this(textBox, theSaurusBox, false)
        {
        }

        private AutoCompleteManager(TextBox textBox, TextBox theSaurusBox, bool autoAppend)
        {
            _textBox = textBox;
            _theSaurusBox = theSaurusBox;
            _autoAppend = autoAppend;

            _listBox = new ListBox { Focusable = false, MaxHeight = 240 };
            _listBox.PreviewMouseLeftButtonUp += ListBox_PreviewMouseLeftButtonUp;
            _popup = new Popup
            {
                Child = _listBox,
                PlacementTarget = textBox,
                Placement = PlacementMode.Bottom,
                StaysOpen = false
            };

            if (_textBox != null)
            {
                _lastText = _textBox.Text ?? "";
                _textBox.TextChanged += TextBox_TextChanged;
                _textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
                _textBox.LostKeyboardFocus += TextBox_LostKeyboardFocus;
            }
        }

        public void Close()
        {
            _popup.IsOpen = false;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string text = _textBox.Text ?? "";
            bool grew = text.Length > _lastText.Length;
            _lastText = text;

            if (_settingText || callFunction == 0)
                return;

            IAutoCompleteDataProvider provider = DataProvider;
            if (provider == null)
            {
                Close();
                return;
            }

            int id = ++_requestId;
            if (Asynchronous)
            {
                Task.Run(() =>
                {
                    List<string> theSaurus;
                    List<string> items = GetItems(provider, text, out theSaurus);
                    _textBox.Dispatcher.BeginInvoke(new Action(() => ShowItems(id, text, items, theSaurus, grew)));
                });
            }
            else
            {
                List<string> theSaurus;
                List<string> items = GetItems(provider, text, out theSaurus);
                ShowItems(id, text, items, theSaurus, grew);
            }
        }

        private static List<string> GetItems(IAutoCompleteDataProvider provider, string text, out List<string> theSaurus)
        {
            theSaurus = null;
            try
            {
                IEnumerable<string> items = provider.GetItems(text, out theSaurus);
                return items == null ? new List<string>() : items.ToList();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "AutoCompleteManager.GetItems: " + ex.Message);
                return new List<string>();
            }
        }

        private void ShowItems(int id, string text, List<string> items, List<string> theSaurus, bool grew)
        {
            if (id != _requestId)
                return;

            if (_theSaurusBox != null)
            {
                _settingText = true;
                _theSaurusBox.Text = theSaurus == null ? "" : string.Join(" ", theSaurus);
                _settingText = false;
            }

            if (_callFillResult)
            {
                _callFillResult = false;
                if (WindowMain.self != null)
                    WindowMain.self.FillResults(false);
            }

            _listBox.Items.Clear();
            foreach (string item in items)
            {
                // The text itself is no suggestion.
                if (!string.Equals(item, text, StringComparison.OrdinalIgnoreCase))
                    _listBox.Items.Add(item);
            }

            if (_listBox.Items.Count == 0 || !_textBox.IsKeyboardFocused)
            {
                Close();
                return;
            }

            if (_autoAppend && grew && text.Length > 0)
            {
                string first = (string)_listBox.Items[0];
                if (first.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                {
                    SetText(text + first.Substring(text.Length));
                    _textBox.Select(text.Length, first.Length - text.Length);
                }
            }

            _popup.MinWidth = _textBox.ActualWidth;
            _popup.IsOpen = true;
        }

        private void SetText(string text)
        {
            _settingText = true;
            _textBox.Text = text;
            _settingText = false;
        }

        private void Accept()
        {
            if (_listBox.SelectedItem == null)
                return;
            SetText((string)_listBox.SelectedItem);
            _textBox.CaretIndex = _textBox.Text.Length;
            Close();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_popup.IsOpen)
                return;
            switch (e.Key)
            {
                case Key.Down:
                    if (_listBox.SelectedIndex < _listBox.Items.Count - 1)
                        _listBox.SelectedIndex++;
                    _listBox.ScrollIntoView(_listBox.SelectedItem);
                    e.Handled = true;
                    break;
                case Key.Up:
                    if (_listBox.SelectedIndex > 0)
                        _listBox.SelectedIndex--;
                    _listBox.ScrollIntoView(_listBox.SelectedItem);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    // The key still reaches the box, so a search or a cell edit goes on with the
                    // chosen text.
                    Accept();
                    Close();
                    break;
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
            }
        }

        private void ListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Accept();
        }

        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!_listBox.IsMouseOver)
                Close();
        }
    }
}
