// Stand-in for UI Automation (Interop.UIAutomationClient), whose CUIAutomation is a COM object that
// Mono can't create. It has the members the main app calls. ElementFromHandle gives the window of the
// stand-in desktop (stubs/user32): its name and its value pattern's value are the window's text, read
// through user32, so there is one desktop. It knows no other pattern, property or element tree, so
// tree searches find nothing.
using System.Runtime.InteropServices;
using System.Text;

namespace Interop.UIAutomationClient
{
    public enum TreeScope
    {
        TreeScope_None = 0,
        TreeScope_Element = 1,
        TreeScope_Children = 2,
        TreeScope_Descendants = 4,
        TreeScope_Subtree = 7,
        TreeScope_Parent = 8,
        TreeScope_Ancestors = 16
    }

    public static class UIA_PatternIds
    {
        public const int UIA_ValuePatternId = 10002;
        public const int UIA_GridPatternId = 10006;
        public const int UIA_GridItemPatternId = 10007;
        public const int UIA_LegacyIAccessiblePatternId = 10018;
    }

    public static class UIA_PropertyIds
    {
        public const int UIA_ControlTypePropertyId = 30003;
        public const int UIA_TableColumnHeadersPropertyId = 30082;
        public const int UIA_TableRowOrColumnMajorPropertyId = 30083;
        public const int UIA_TableItemRowHeaderItemsPropertyId = 30084;
        public const int UIA_TableItemColumnHeaderItemsPropertyId = 30085;
    }

    public static class UIA_ControlTypeIds
    {
        public const int UIA_HeaderControlTypeId = 50034;
    }

    public interface IUIAutomationCondition
    {
    }

    public interface IUIAutomationElementArray
    {
        int Length { get; }

        IUIAutomationElement GetElement(int index);
    }

    public interface IUIAutomationTreeWalker
    {
        IUIAutomationElement? GetParentElement(IUIAutomationElement element);
    }

    public interface IUIAutomationElement
    {
        string CurrentName { get; }

        string CurrentClassName { get; }

        int CurrentControlType { get; }

        string CurrentItemType { get; }

        string CurrentAutomationId { get; }

        IntPtr CurrentNativeWindowHandle { get; }

        object? GetCurrentPattern(int patternId);

        object? GetCurrentPropertyValue(int propertyId);

        IUIAutomationElementArray FindAll(TreeScope scope, IUIAutomationCondition condition);
    }

    public interface IUIAutomationValuePattern
    {
        string CurrentValue { get; }
    }

    public interface IUIAutomationLegacyIAccessiblePattern
    {
        string CurrentName { get; }

        uint CurrentRole { get; }

        string CurrentValue { get; }

        string CurrentDescription { get; }

        uint CurrentState { get; }

        string CurrentHelp { get; }
    }

    public interface IUIAutomationScrollPattern
    {
        int CurrentVerticallyScrollable { get; }
    }

    public interface IUIAutomationGridPattern
    {
        int CurrentRowCount { get; }

        int CurrentColumnCount { get; }
    }

    public interface IUIAutomationGridItemPattern
    {
        int CurrentRow { get; }

        int CurrentColumn { get; }
    }

    public class CUIAutomation
    {
        public IUIAutomationElement ElementFromHandle(IntPtr hwnd) => new WindowElement(hwnd);

        /// <summary>The focus is not followed here; the point of sale's focus comes through the user32 hooks.</summary>
        public IUIAutomationElement? GetFocusedElement() => null;

        public IUIAutomationCondition CreateTrueCondition() => new Condition();

        /// <summary>
        /// Both arguments are ignored, so every condition matches nothing in particular; UI
        /// Automation builds a condition on that property and value.
        /// </summary>
        public IUIAutomationCondition CreatePropertyCondition(int propertyId, object value) => new Condition();

        public IUIAutomationTreeWalker CreateTreeWalker(IUIAutomationCondition condition) => new TreeWalker();

        private sealed class Condition : IUIAutomationCondition
        {
        }

        private sealed class TreeWalker : IUIAutomationTreeWalker
        {
            /// <summary>
            /// Always null here, where UI Automation gives the element's parent and returns null
            /// only above the desktop root.
            /// </summary>
            public IUIAutomationElement? GetParentElement(IUIAutomationElement element) => null;
        }

        private sealed class NoElements : IUIAutomationElementArray
        {
            public int Length => 0;

            public IUIAutomationElement GetElement(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        }

        private sealed class WindowElement : IUIAutomationElement, IUIAutomationValuePattern
        {
            private readonly IntPtr _hwnd;

            public WindowElement(IntPtr hwnd) => _hwnd = hwnd;

            public string CurrentName => WindowText();

            public string CurrentValue => WindowText();

            /// <summary>
            /// The class name is always empty and the control type below always 0 here; UI
            /// Automation gives the window class and a control type id such as
            /// UIA_HeaderControlTypeId.
            /// </summary>
            public string CurrentClassName => "";

            public int CurrentControlType => 0;

            public string CurrentItemType => "";

            public string CurrentAutomationId => "";

            public IntPtr CurrentNativeWindowHandle => _hwnd;

            public object? GetCurrentPattern(int patternId) => patternId == UIA_PatternIds.UIA_ValuePatternId ? this : null;

            public object? GetCurrentPropertyValue(int propertyId) => null;

            public IUIAutomationElementArray FindAll(TreeScope scope, IUIAutomationCondition condition) => new NoElements();

            private string WindowText()
            {
                var text = new StringBuilder(256);
                // Text longer than 255 characters is cut, because GetWindowText copies at most
                // nMaxCount - 1 characters and a terminator; UI Automation's Name and Value have
                // no such limit.
                return GetWindowText(_hwnd, text, text.Capacity) > 0 ? text.ToString() : "";
            }

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
        }
    }
}
