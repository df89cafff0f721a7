// Stand-in for the MouseKeyHook package's global keyboard hook and for the barcode scanner: one
// reader per process takes lines from standard input. A line "+{F1}" (F1 to F12) is Shift+that
// key; any other line is typed as its characters followed by Enter. Events are raised on the
// thread that created the hook, through its synchronization context.
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    public interface IKeyboardMouseEvents : IDisposable
    {
        event KeyEventHandler KeyDown;
        event KeyPressEventHandler KeyPress;
    }

    public static class Hook
    {
        private static readonly List<GlobalEvents> _hooks = new();
        private static Thread? _reader;

        public static IKeyboardMouseEvents GlobalEvents()
        {
            var hook = new GlobalEvents(SynchronizationContext.Current);
            lock (_hooks)
            {
                _hooks.Add(hook);
                if (_reader == null)
                {
                    _reader = new Thread(ReadInput) { IsBackground = true, Name = "MouseKeyHook stdin" };
                    _reader.Start();
                }
            }
            return hook;
        }

        internal static void Remove(GlobalEvents hook)
        {
            lock (_hooks) _hooks.Remove(hook);
        }

        private static void ReadInput()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                GlobalEvents[] hooks;
                lock (_hooks) hooks = _hooks.ToArray();
                foreach (var hook in hooks) hook.Type(line);
            }
        }
    }

    internal sealed class GlobalEvents : IKeyboardMouseEvents
    {
        private readonly SynchronizationContext? _context;

        public GlobalEvents(SynchronizationContext? context) => _context = context;

        public event KeyEventHandler? KeyDown;
        public event KeyPressEventHandler? KeyPress;

        private readonly Queue<string> _lines = new();

        /// <summary>
        /// Each post takes the oldest line waiting, so the lines are typed in the order they were
        /// read even when the context runs its posts in another order.
        /// </summary>
        internal void Type(string line)
        {
            lock (_lines) _lines.Enqueue(line.TrimEnd('\r'));
            if (_context != null) _context.Post(_ => TypeNext(), null);
            else TypeNext();
        }

        private void TypeNext()
        {
            string text;
            lock (_lines) text = _lines.Dequeue();
            if (text.StartsWith("+{F") && text.EndsWith("}") && int.TryParse(text.Substring(3, text.Length - 4), out var n) && n >= 1 && n <= 12)
            {
                KeyDown?.Invoke(this, new KeyEventArgs(Keys.Shift | (Keys.F1 + n - 1)));
                return;
            }
            foreach (var c in text)
            {
                var key = char.IsDigit(c) ? Keys.D0 + (c - '0') : char.IsLetter(c) && c < 128 ? Keys.A + (char.ToUpperInvariant(c) - 'A') : Keys.None;
                KeyDown?.Invoke(this, new KeyEventArgs(key));
                KeyPress?.Invoke(this, new KeyPressEventArgs(c));
            }
            KeyDown?.Invoke(this, new KeyEventArgs(Keys.Enter));
            KeyPress?.Invoke(this, new KeyPressEventArgs('\r'));
        }

        public void Dispose() => Hook.Remove(this);
    }
}
