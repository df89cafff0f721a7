/*
 * Logs what Win32 and UI Automation report about another application's controls: titles, class
 * names, values, supported patterns and properties. It walks down through children or up through
 * parents. The Win32 methods work on raw window handles through P/Invoke. The UI Automation
 * methods start from an element taken from a handle, from the system focus or from
 * WinUI.GetElementUIAtomationFor, then recurse through FindAll results, sending the class names
 * TSGrid, TPanel and any name containing "Grid" into deeper walks. Output goes mostly to one
 * static NLog logger shared by every method, and nothing else is kept between calls. The three
 * Get…Info methods instead return a ControlElementInfo snapshot of one element.
 */
using NLog;
using Zalnomex.VentaSmart.Models;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using UIA = Interop.UIAutomationClient;

namespace Zalnomex.VentaSmart.Helpers
{
    /// <summary>
    /// A static-only toolkit: every member is static, so methods can be called in any order and
    /// share only the logger below.
    /// </summary>
    internal class WindowApiResearchHelper
    {
        /// <summary>
        /// Static and shared, so recursive calls at every depth write into the same log stream in
        /// call order.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();  // Instancia del logger
        /// <summary>
        /// Command for GetWindow that asks for a window's owner rather than its parent; used only
        /// by GetOwnerWindowHandle.
        /// </summary>
        private const uint GW_OWNER = 4;

        /// <summary>
        /// Joins or separates the input state of two threads; GetFocusedControlTitle calls it with
        /// true and then false around GetFocus.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// Returns the window under a screen point; the POINT struct is passed by value, matching
        /// the native signature.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(POINT Point);

        /// <summary>
        /// Fills the cursor position in screen coordinates; wrapped by TryGetCursorPosition.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// Calls the callback once per child window; a false return from the callback would stop
        /// the walk, and every callback here returns true.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumChildProc lpEnumFunc, IntPtr lParam);

        /// <summary>
        /// Reports the focused window only as seen by the calling thread's input queue, hence the
        /// attach step in GetFocusedControlTitle.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetFocus();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        /// <summary>
        /// Returns the number of characters copied, or zero on failure; GetControlClassName relies
        /// on that zero.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// Copies at most nMaxCount - 1 characters plus a terminator, so with the 256-character
        /// buffers used here longer titles are cut to 255 characters.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// Walks one level up; for a top-level window it gives zero, or the owner for a pop-up,
        /// which ends the loop in PrintElementAndAncestors or extends it into the owner.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetParent(IntPtr hWnd);

        /// <summary>
        /// Sequential layout gives two consecutive 32-bit ints, the shape the native POINT expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Callback shape for EnumChildWindows: hwnd is the child found, lParam is the value passed
        /// to EnumChildWindows, which is always IntPtr.Zero here.
        /// </summary>
        private delegate bool EnumChildProc(IntPtr hwnd, IntPtr lParam);

        private static IntPtr GetForegroundWindowHandle()
        {
            return GetForegroundWindow();
        }

        /// <summary>
        /// Public so other code can get the window the user is working in; GetFocusedControlTitle
        /// uses it to find the thread to attach to.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Returns IntPtr.Zero when the window has no owner or the handle is invalid, so callers
        /// must check for zero before using the result.
        /// </summary>
        public static IntPtr GetOwnerWindowHandle(IntPtr hWnd)
        {
            return GetWindow(hWnd, GW_OWNER); // Usar GW_OWNER correcto
        }

        /// <summary>
        /// Returns the text of the keyboard-focused control in the foreground application, or an
        /// empty string when nothing is focused or the control has no text.
        /// </summary>
        public static string GetFocusedControlTitle()
        {
            // GetFocus reports only windows owned by the calling thread's input queue, so the
            // input of the foreground window's thread is attached while it is read.
            uint foregroundThreadId = Win32.GetWindowThreadProcessId(GetForegroundWindow(), out _);
            uint currentThreadId = GetCurrentThreadId();
            // Must come before GetFocus; otherwise GetFocus sees only this thread's own windows.
            AttachThreadInput(currentThreadId, foregroundThreadId, true);
            IntPtr focusedControlHwnd = GetFocus();
            // Detaches straight after reading the handle so the two threads share input state only
            // for that one call.
            AttachThreadInput(currentThreadId, foregroundThreadId, false);
            StringBuilder title = new StringBuilder(256);
            // A zero focused handle makes GetWindowText return zero, which the length check below
            // turns into an empty string.
            int length = GetWindowText(focusedControlHwnd, title, 256);
            // Zero covers an empty title, a zero handle and a failed call alike; a title of
            // exactly 255 or more characters comes back cut short.
            if (length > 0)
            {
                return title.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns false when the native call fails, so callers should use the point only after a
        /// true result.
        /// </summary>
        public static bool TryGetCursorPosition(out POINT cursor)
        {
            return GetCursorPos(out cursor);
        }

        /// <summary>
        /// Logs handle, text and class for each child window under hwnd, goes deeper into TSGrid
        /// windows with PrintTSGridContents, then calls itself on each child.
        /// </summary>
        public static void PrintChildWindows(IntPtr hwnd)
        {
            // The lambda is built fresh on each call; lParam is unused because the callback needs
            // nothing passed through.
            EnumChildWindows(hwnd, (childHwnd, lParam) =>
            {
                StringBuilder title = new StringBuilder(256);
                GetWindowText(childHwnd, title, 256);

                // Goes through GetControlClassName so a failed class lookup yields an empty string
                // and the exact TSGrid check below simply fails.
                string className = GetControlClassName(childHwnd);
                _logger.Info($"Handle: {childHwnd}, Texto: {title}, Calse: {className}");

                // Exact, case-sensitive match: a class such as "TSGridEx" does not trigger the
                // grid dump.
                if ("TSGrid".Equals(className))
                {
                    PrintTSGridContents(childHwnd);
                }

                // Recursivamente obtenemos los hijos de los hijos
                PrintChildWindows(childHwnd);

                // Returning true keeps the enumeration going for the remaining children.
                return true;
            }, IntPtr.Zero);
        }

        /// <summary>
        /// Treats windows enumerated under the grid as rows and windows under each row as cells,
        /// and logs both; unlike PrintChildWindows it does not call itself, so it stops at the cell
        /// level.
        /// </summary>
        private static void PrintTSGridContents(IntPtr gridHwnd)
        {
            EnumChildWindows(gridHwnd, (rowHwnd, lParam) =>
            {
                StringBuilder rowTitle = new StringBuilder(256);
                GetWindowText(rowHwnd, rowTitle, 256);

                string rowClassName = GetControlClassName(rowHwnd);
                _logger.Info($"Row Handle: {rowHwnd}, Texto: {rowTitle}, Clase: {rowClassName}");

                // A second, inner enumeration per row; its callback parameter is named p so it
                // does not clash with the outer lParam.
                EnumChildWindows(rowHwnd, (cellHwnd, p) =>
                {
                    StringBuilder cellTitle = new StringBuilder(256);
                    GetWindowText(cellHwnd, cellTitle, 256);

                    string cellClassName = GetControlClassName(cellHwnd);
                    _logger.Info($"Cell Handle: {cellHwnd}, Texto: {cellTitle}, Clase: {cellClassName}");

                    return true;
                }, IntPtr.Zero);

                return true;
            }, IntPtr.Zero);
        }

        /// <summary>
        /// Logs a window and then each parent in turn until GetParent returns zero. For example, an
        /// edit box inside a panel inside a top-level form gives three lines: edit, panel, form.
        /// </summary>
        public static void PrintElementAndAncestors(IntPtr hwnd)
        {
            // Imprimir el elemento actual
            if (hwnd == IntPtr.Zero)
            {
                _logger.Info("no hay foco");
            }
            while (hwnd != IntPtr.Zero)
            {
                StringBuilder title = new StringBuilder(256);
                GetWindowText(hwnd, title, 256);

                StringBuilder className = new StringBuilder(256);
                // Calls GetClassName directly, so on failure the builder stays empty and the log
                // shows a blank class.
                GetClassName(hwnd, className, 256);

                _logger.Info($"Handle: {hwnd}, Texto: {title}, Clase: {className}");

                // Obtener el padre del elemento actual
                hwnd = GetParent(hwnd);
            }
        }

        /// <summary>
        /// Returns the window's class name, or an empty string when GetClassName fails; the
        /// buffer's starting capacity of 256 sets the limit.
        /// </summary>
        private static string GetControlClassName(IntPtr hwnd)
        {
            StringBuilder className = new StringBuilder(256);
            if (GetClassName(hwnd, className, className.Capacity) > 0)
            {
                return className.ToString();
            }
            return string.Empty;
        }


        /// <summary>
        /// Entry point for a window handle: builds a UI Automation element for it and logs its
        /// descendants with onlyGridElement set to true, so only grid and panel elements are
        /// expanded further. Any COM exception is logged and swallowed.
        /// </summary>
        public static void PrintAllControlsByUIAtomation(IntPtr hwnd)
        {
            _logger.Info($"Imprimiendo controles de la ventana con handle {hwnd}");
            try
            {
                // Creates the UI Automation COM object that ElementFromHandle is called on.
                UIA.CUIAutomation automation = new UIA.CUIAutomation();

                // Obtener el elemento de la ventana usando su handle
                UIA.IUIAutomationElement window = automation.ElementFromHandle(hwnd);

                if (window != null)
                {
                    PrintChillsByUIAtomation(window, true);
                }
                else
                {
                    // This branch writes to the console, not the logger, so the message is absent
                    // from the log file.
                    Console.WriteLine("No se pudo encontrar la ventana.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error al imprimir los controles de la ventana.");
            }
        }


        /// <summary>
        /// UI Automation overload: takes the grid's direct children as rows and their direct
        /// children as cells, logging each cell's name, item type, class and value. It goes back
        /// into itself for a nested TSGrid and hands a TPanel to PrintChillsByUIAtomation.
        /// </summary>
        private static void PrintTSGridContents(UIA.IUIAutomationElement gridElement)
        {
            // A true condition matches every element, so FindAll returns all direct children
            // unfiltered.
            var condition = new UIA.CUIAutomation().CreateTrueCondition();
            UIA.IUIAutomationElementArray rows = gridElement.FindAll(UIA.TreeScope.TreeScope_Children, condition);

            for (int i = 0; i < rows.Length; i++)
            {
                UIA.IUIAutomationElementArray cells = rows.GetElement(i).FindAll(UIA.TreeScope.TreeScope_Children, condition);

                for (int j = 0; j < cells.Length; j++)
                {
                    UIA.IUIAutomationElement cell = cells.GetElement(j);
                    string cellName = cell.CurrentName;

                    // The as cast yields null when the cell does not support the value pattern,
                    // leaving cellText empty.
                    var pattern = cell.GetCurrentPattern(UIA.UIA_PatternIds.UIA_ValuePatternId) as UIA.IUIAutomationValuePattern;
                    string cellText = string.Empty;
                    if (pattern != null)
                    {
                        cellText = pattern.CurrentValue;
                    }

                    _logger.Info($"Row {i}, Cell {j}: {cellName}, Control Type: {cell.CurrentItemType}, Name: {cell.CurrentName}, Clase: {cell.CurrentClassName}, Value: {cellText}");

                    // A nested TSGrid is walked with this same row/cell method, so grids inside
                    // grids are dumped at any depth.
                    if ("TSGrid".Equals(cell.CurrentClassName))
                    {
                        PrintTSGridContents(cell);
                    }
                    if ("TPanel".Equals(cell.CurrentClassName))
                    {
                        _logger.Info($"Panel encontrado imprimiendo hijos");
                        PrintChillsByUIAtomation(cell, false);
                    }
                }
            }
        }

        /// <summary>
        /// Logs every ancestor of the element but not the element itself, climbing the raw tree
        /// (true condition) until GetParentElement returns null above the root.
        /// </summary>
        public static void PrintAncestors(UIA.IUIAutomationElement element)
        {
            // Two separate CUIAutomation objects are created, one for the walker and one for the
            // condition; both come from the same system service.
            UIA.IUIAutomationTreeWalker walker = new UIA.CUIAutomation().CreateTreeWalker(new UIA.CUIAutomation().CreateTrueCondition());
            UIA.IUIAutomationElement parentELement = walker.GetParentElement(element);

            // Handles an element with no parent, such as the desktop root: one debug line and no
            // details.
            if (parentELement == null)
            {
                _logger.Debug("El elemento no tiene ancestros");
                return;
            }


            _logger.Debug("Recorriendo jerarquía hacia arriba...");
            while (parentELement != null)
            {
                PrintElementDetails(parentELement);
                parentELement = walker.GetParentElement(parentELement);
            }
        }

        /// <summary>
        /// Returns the raw-tree parent after logging its details, or null (with a debug line) when
        /// the element has no parent.
        /// </summary>
        public static UIA.IUIAutomationElement GetParentElement(UIA.IUIAutomationElement element)
        {
            UIA.IUIAutomationTreeWalker walker = new UIA.CUIAutomation().CreateTreeWalker(new UIA.CUIAutomation().CreateTrueCondition());
            UIA.IUIAutomationElement parentELement = walker.GetParentElement(element);

            if (parentELement == null)
            {
                _logger.Debug("El elemento no tiene padre");
                return null;
            }

            _logger.Debug("Elemnto padre....");
            PrintElementDetails(parentELement);
            return parentELement;
        }

        /// <summary>
        /// Runs the same header-type query once for each of five tree scopes and logs what each
        /// scope returns, so the scopes can be compared on one grid. With the Subtree scope the
        /// grid itself is counted too if it is a header.
        /// </summary>
        public static void PrintTSGridHeaders(UIA.IUIAutomationElement gridElement)
        {
            if (gridElement != null)
            {
                var scopes = new UIA.TreeScope[]
                        {
                            UIA.TreeScope.TreeScope_None,
                            UIA.TreeScope.TreeScope_Element,
                            UIA.TreeScope.TreeScope_Children,
                            UIA.TreeScope.TreeScope_Descendants,
                            UIA.TreeScope.TreeScope_Subtree
                        };

                var automation = new UIA.CUIAutomation();

                foreach (var scope in scopes)
                {
                    _logger.Info($"Header Scope: {scope}");
                    // The same condition is rebuilt on each pass; only the scope changes between
                    // iterations.
                    var condition = automation.CreatePropertyCondition(UIA.UIA_PropertyIds.UIA_ControlTypePropertyId, UIA.UIA_ControlTypeIds.UIA_HeaderControlTypeId);

                    UIA.IUIAutomationElementArray headers = gridElement.FindAll(scope, condition);

                    // An empty result logs "no headers" for that scope and moves on to the next
                    // one instead of stopping.
                    if (headers.Length > 0)
                    {
                        _logger.Info($"El TSGrid tiene {headers.Length} encabezados.");

                        for (int i = 0; i < headers.Length; i++)
                        {
                            UIA.IUIAutomationElement header = headers.GetElement(i);
                            _logger.Info($"Encabezado {i + 1}: {header.CurrentName}");
                            PrintElementDetails(header);
                        }
                    }
                    else
                    {
                        _logger.Info("El TSGrid no tiene encabezados.");
                    }

                    _logger.Info($"FIN Header Scope: {scope}");
                }
            }
            else
            {
                _logger.Warn("No se pudo encontrar el TSGrid.");
            }

        }
        /// <summary>
        /// Like PrintTSGridHeaders but with a match-all condition: for each scope it logs every
        /// match's details, all supported patterns and all properties. Under Descendants or Subtree
        /// on a large grid this can produce very many lines. The messages say TSGrid whatever the
        /// element is.
        /// </summary>
        public static void PrintChillDetails(UIA.IUIAutomationElement gridElement)
        {
            if (gridElement != null)
            {
                var scopes = new UIA.TreeScope[]
                        {
                            UIA.TreeScope.TreeScope_None,
                            UIA.TreeScope.TreeScope_Element,
                            UIA.TreeScope.TreeScope_Children,
                            UIA.TreeScope.TreeScope_Descendants,
                            UIA.TreeScope.TreeScope_Subtree
                        };

                var automation = new UIA.CUIAutomation();

                foreach (var scope in scopes)
                {
                    _logger.Info($"Chill Scope: {scope}");
                    var trueCondition = automation.CreateTrueCondition();

                    UIA.IUIAutomationElementArray childrens = gridElement.FindAll(scope, trueCondition);

                    if (childrens.Length > 0)
                    {
                        _logger.Info($"El TSGrid tiene {childrens.Length} hijos.");

                        for (int i = 0; i < childrens.Length; i++)
                        {
                            UIA.IUIAutomationElement child = childrens.GetElement(i);
                            _logger.Info($"Hijo {i + 1}: {child.CurrentName}");
                            PrintElementDetails(child);
                            LogAllPatterns(child);
                            LogAllProperties(child);
                        }
                    }
                    else
                    {
                        _logger.Info("El TSGrid no tiene hijos.");
                    }

                    _logger.Info($"FIN Chill Scope: {scope}");
                }
            }
            else
            {
                _logger.Warn("No se pudo encontrar el TSGrid.");
            }

        }

        /// <summary>
        /// Asks UI Automation for the system-wide focused element, which needs no thread attach,
        /// logs its details when found, and returns it, possibly null.
        /// </summary>
        public static UIA.IUIAutomationElement GetCurrentFocusElement()
        {
            var automation = new UIA.CUIAutomation();
            UIA.IUIAutomationElement focusedElement = automation.GetFocusedElement();

            if (focusedElement != null)
            {
                _logger.Debug("Control con el foco encontrado.");
                PrintElementDetails(focusedElement);
            }
            else
            {
                _logger.Debug("No se pudo encontrar el control con el foco.");
            }
            return focusedElement;
        }

        /// <summary>
        /// Reads every property ID defined as a constant on UIA_PropertyIds, found by reflection,
        /// and logs each value. Then it reads four table-related properties again and expands any
        /// element arrays among them.
        /// </summary>
        public static void LogAllProperties(UIA.IUIAutomationElement element)
        {
            // Iterar sobre todas las propiedades disponibles en UIA_PropertyIds
            foreach (var item in BuildDictionaryForConstantsType(typeof(UIA.UIA_PropertyIds)))
            {
                // Each property has its own try, so one property that fails is logged as a warning
                // and the rest are still read.
                try
                {
                    // The value comes back as an object and is logged through its ToString.
                    var value = element.GetCurrentPropertyValue(item.Key);
                    _logger.Info($"Propiedad {item.Value}[{item.Key}]: {value}");

                }
                catch (Exception ex)
                {
                    _logger.Warn($"No se pudo obtener el valor de la propiedad {item}: {ex.Message}");
                }

            }

            // Acceder a la propiedad UIA_TableColumnHeadersPropertyId
            _logger.Debug($"Obén la propiedad UIA_TableColumnHeadersPropertyId");
            // These four reads sit outside any try, so an exception here leaves this method and
            // reaches the caller.
            var columnHeaders = element.GetCurrentPropertyValue(UIA.UIA_PropertyIds.UIA_TableColumnHeadersPropertyId);
            // Only an element array is expanded; any other value, such as when the element is not
            // a table, is skipped without a log line.
            if (columnHeaders is UIA.IUIAutomationElementArray headers)
            {
                _logger.Debug("UIA_TableColumnHeadersPropertyId:");
                for (int k = 0; k < headers.Length; k++)
                {
                    var header = headers.GetElement(k);
                    _logger.Debug($"  Header {k}: {header.CurrentName}");
                }
            }

            // Acceder a la propiedad UIA_TableRowOrColumnMajorPropertyId
            _logger.Debug($"Obén la propiedad UIA_TableRowOrColumnMajorPropertyId");
            var rowColumnMajor = element.GetCurrentPropertyValue(UIA.UIA_PropertyIds.UIA_TableRowOrColumnMajorPropertyId);
            // Matches only a boxed int; any other value type is silently skipped.
            if (rowColumnMajor is int rowMajor)
            {
                _logger.Debug($"UIA_TableRowOrColumnMajorPropertyId: {rowMajor}");
            }

            // Acceder a la propiedad UIA_TableItemRowHeaderItemsPropertyId
            _logger.Debug($"Obén la propiedad UIA_TableItemRowHeaderItemsPropertyId");
            var rowHeaderItems = element.GetCurrentPropertyValue(UIA.UIA_PropertyIds.UIA_TableItemRowHeaderItemsPropertyId);
            if (rowHeaderItems is UIA.IUIAutomationElementArray rowHeaders)
            {
                _logger.Debug("UIA_TableItemRowHeaderItemsPropertyId:");
                for (int l = 0; l < rowHeaders.Length; l++)
                {
                    var headerItem = rowHeaders.GetElement(l);
                    _logger.Debug($"  Header Item {l}: {headerItem.CurrentName}");
                }
            }

            // Acceder a la propiedad UIA_TableItemColumnHeaderItemsPropertyId
            _logger.Debug($"Obén la propiedad UIA_TableItemColumnHeaderItemsPropertyId");
            var columnHeaderItems = element.GetCurrentPropertyValue(UIA.UIA_PropertyIds.UIA_TableItemColumnHeaderItemsPropertyId);
            if (columnHeaderItems is UIA.IUIAutomationElementArray columnHeadersArray)
            {
                _logger.Debug("UIA_TableItemColumnHeaderItemsPropertyId:");
                for (int m = 0; m < columnHeadersArray.Length; m++)
                {
                    var headerItem = columnHeadersArray.GetElement(m);
                    _logger.Debug($"  Header Item {m}: {headerItem.CurrentName}");
                }
            }
        }
        /// <summary>
        /// Tries every pattern ID defined on UIA_PatternIds and logs the ones the element supports,
        /// showing vertical scrollability for scroll, the legacy value for LegacyIAccessible, and
        /// the value-pattern text otherwise.
        /// </summary>
        public static void LogAllPatterns(UIA.IUIAutomationElement element)
        {

            // Iterar sobre todos los patrones
            foreach (var pattern in BuildDictionaryForConstantsType(typeof(UIA.UIA_PatternIds)))
            {
                // Per-pattern try: a pattern that throws becomes a warning and the loop continues
                // with the next ID.
                try
                {
                    // Obtener el patrón actual
                    var value = element.GetCurrentPattern(pattern.Key);

                    // A null result means the pattern is not supported; unlike
                    // PrintControlPatternd, no line is logged for it.
                    if (value != null)
                    {
                        // Si es un patrón de scroll
                        if (value is UIA.IUIAutomationScrollPattern scrollPattern)
                        {
                            _logger.Info($"Patrón {pattern.Value}[{pattern.Key}] está soportado: {scrollPattern.CurrentVerticallyScrollable}");
                        }
                        else if (value is UIA.IUIAutomationLegacyIAccessiblePattern legacyPattern)
                        {
                            _logger.Info($"Patrón {pattern.Value}[{pattern.Key}] está soportado: {legacyPattern.CurrentValue}");
                        }
                        else
                        {
                            // Any other supported pattern shows its value when it is the value
                            // pattern, and nothing after the colon otherwise.
                            var text = (value as UIA.IUIAutomationValuePattern)?.CurrentValue;
                            _logger.Info($"Patrón {pattern.Value}[{pattern.Key}] está soportado: {text}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn($"No se pudo obtener el patrón {pattern.Value}: {ex.Message}");
                }
            }

        }

        /// <summary>
        /// Maps each public static field's value to its name. For example, a field
        /// UIA_ValuePatternId holding 10002 becomes the entry 10002 → "UIA_ValuePatternId".
        /// </summary>
        private static Dictionary<int, string> BuildDictionaryForConstantsType(Type type)
        {
            // key es valor de UI_PatternIds u otro costruante static. value es visual representación de key
            Dictionary<int, string> dictionary = new();

            // Static public fields include both const and static readonly members, so any such
            // field on the type is picked up.
            var consts = type.GetFields(BindingFlags.Public | BindingFlags.Static);
            foreach (var constVal in consts)
            {
                // The unboxing cast throws if a field is not an int, and Add throws if two fields
                // share a value. Either exception leaves the method, and in LogAllProperties or
                // LogAllPatterns it escapes because the loop sits outside their try blocks.
                dictionary.Add((int)constVal.GetValue(null), constVal.Name);
            }
            return dictionary;
        }

        /// <summary>
        /// Builds a ControlElementInfo from the element's current properties; Value comes only from
        /// the value pattern and is an empty string when that pattern is absent.
        /// </summary>
        public static ControlElementInfo GetControlElemtInfo(UIA.IUIAutomationElement element)
        {

            var valuePattern = element.GetCurrentPattern(UIA.UIA_PatternIds.UIA_ValuePatternId) as UIA.IUIAutomationValuePattern;
            string value = string.Empty;
            if (valuePattern != null)
            {
                value = valuePattern.CurrentValue;
            }
            var controlElementInfo = new ControlElementInfo
            {
                ControlType = element.CurrentControlType,
                Name = element.CurrentName,
                ClassName = element.CurrentClassName,
                ItemType = element.CurrentItemType,
                Value = value,
                AutomationId = element.CurrentAutomationId,
                NativeWindowHandle = element.CurrentNativeWindowHandle
            };
            return controlElementInfo;

        }

        /// <summary>
        /// Logs the root and then every descendant at all depths, found by one FindAll, and picks a
        /// deeper walk for each by class name. With onlyGridElement true, only grids and panels are
        /// expanded again; with false, every descendant is. An exception stops the rest of this
        /// call's loop, is logged, and the caller carries on.
        /// </summary>
        public static void PrintChillsByUIAtomation(UIA.IUIAutomationElement rootElement, bool onlyGridElement)
        {
            try
            {
                UIA.CUIAutomation automation = new UIA.CUIAutomation();

                if (rootElement != null)
                {
                    _logger.Info($"Imprmiendo hijos del elemento...");
                    PrintElementDetails(rootElement);
                    var condition = automation.CreateTrueCondition();
                    // Descendants covers every level below the root, so elements reached here are
                    // often logged again by the nested calls below.
                    UIA.IUIAutomationElementArray allDescendants = rootElement.FindAll(UIA.TreeScope.TreeScope_Descendants, condition);

                    // With no descendants, the method logs a warning and the closing line and
                    // returns early.
                    if (allDescendants.Length == 0)
                    {
                        _logger.Warn("No se encontraron controles descendientes.");
                        _logger.Info($"Fin imprimir hijos.");
                        return;
                    }

                    for (int i = 0; i < allDescendants.Length; i++)
                    {
                        // Pauses 100 ms per element, so 200 descendants take at least 20 seconds
                        // before counting the nested calls.
                        System.Threading.Thread.Sleep(100); // You can adjust the sleep time as needed
                        UIA.IUIAutomationElement element = allDescendants.GetElement(i);
                        PrintElementDetails(element);
                        // The exact TSGrid test must come first: "TSGrid" also contains "Grid", so
                        // testing the Contains branch first would send TSGrid elements down the
                        // cell path.
                        if ("TSGrid".Equals(element.CurrentClassName))
                        {
                            PrintGrillaContents(element);
                        }
                        else if (element.CurrentClassName.Contains("Grid", StringComparison.OrdinalIgnoreCase))
                        {
                            PrintGrillaCeldaContents(element);
                        }
                        else if ("TPanel".Equals(element.CurrentClassName))
                        {
                            _logger.Info($"Panel encontrado imprimiendo hijos");
                            // Panels are always expanded with false, so every element inside a
                            // panel is walked even under onlyGridElement true.
                            PrintChillsByUIAtomation(element, false);
                            _logger.Info($"Fin panel imprimir hijos.");
                        }
                        else
                        {
                            // Elements that are not grids or panels are expanded only when the
                            // caller asked for everything.
                            if (!onlyGridElement)
                            {
                                PrintChillsByUIAtomation(element, onlyGridElement);
                            }
                        }
                    }
                    _logger.Info($"Fin imprimir hijos.");
                }
                else
                {
                    _logger.Warn("No hay mas hijos el elemento es NULL.");
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error al imprimir los controles de la ventana.");
            }
        }

        /// <summary>
        /// Logs the element's details, then all its descendants with full expansion. Called from
        /// PrintChillsByUIAtomation after that method has already logged the element, so its
        /// details appear twice.
        /// </summary>
        private static void PrintGrillaCeldaContents(UIA.IUIAutomationElement gridElement)
        {
            _logger.Info($"Imprimiendo contenido de la elemnto interno de grilla (celda, row, ...");
            PrintElementDetails(gridElement);
            PrintChillsByUIAtomation(gridElement, false);
            _logger.Info($"Fin imprimir grilla celda.");

        }

        /// <summary>
        /// Does the same as PrintGrillaCeldaContents with different log markers; used for exact
        /// TSGrid matches.
        /// </summary>
        private static void PrintGrillaContents(UIA.IUIAutomationElement gridElement)
        {
            _logger.Info($"Imprimiendo contenido de la grilla...");
            PrintElementDetails(gridElement);
            PrintChillsByUIAtomation(gridElement, false);
            _logger.Info($"Fin imprimir grilla.");
        }
        /// <summary>
        /// Writes one info line with the element's control type, name, class, item type,
        /// value-pattern value (empty if unsupported), automation id and native handle.
        /// </summary>
        public static void PrintElementDetails(UIA.IUIAutomationElement element)
        {
            var pattern = element.GetCurrentPattern(UIA.UIA_PatternIds.UIA_ValuePatternId) as UIA.IUIAutomationValuePattern;
            string value = string.Empty;
            if (pattern != null)
            {
                value = pattern.CurrentValue;
            }

            _logger.Info($"Element Details::: ControType: {element.CurrentControlType} ,Nombre: {element.CurrentName}, Clase: {element.CurrentClassName}, ItemType: {element.CurrentItemType}, Valor: {value},"+
                $" Id: {element.CurrentAutomationId}, WH: {element.CurrentNativeWindowHandle}");
        }


        /// <summary>
        /// Checks a fixed table of pattern IDs on the element found for hnwd and ord, and logs SI
        /// or NO for each. When the legacy accessibility pattern is present it also dumps the
        /// legacy data and every child. traceId and ord only tag the log lines, with -1 meaning no
        /// position.
        /// </summary>
        public static void PrintControlPatternd(nint hnwd, string traceId, int ord = -1)
        {
            var element = WinUI.GetElementUIAtomationFor(hnwd, ord);
            // No element found means no output at all, not even a log line.
            if (element == null) return;

            Dictionary<string, int> patrons = new Dictionary<string, int>()
            {
                { "UIA_InvokePatternId", 10000 },
                { "UIA_SelectionPatternId", 10001 },
                { "UIA_ValuePatternId", 10002 },
                { "UIA_RangeValuePatternId", 10003 },
                { "UIA_ScrollPatternId", 10004 },
                { "UIA_ExpandCollapsePatternId", 10005 },
                { "UIA_GridPatternId", 10006 },
                { "UIA_GridItemPatternId", 10007 },
                { "UIA_MultipleViewPatternId", 10008 },
                { "UIA_WindowPatternId", 10009 },
                { "UIA_SelectionItemPatternId", 10010 },
                { "UIA_DockPatternId", 10011 },
                { "UIA_TablePatternId", 10012 },
                { "UIA_TableItemPatternId", 10013 },
                { "UIA_TextPatternId", 10014 },
                { "UIA_TogglePatternId", 10015 },
                { "UIA_TransformPatternId", 10016 },
                { "UIA_ScrollItemPatternId", 10017 },
                { "UIA_LegacyIAccessiblePatternId", 10018 },
                { "UIA_ItemContainerPatternId", 10019 },
                { "UIA_VirtualizedItemPatternId", 10020 },
                { "UIA_SynchronizedInputPatternId", 10021 },
                { "UIA_ObjectModelPatternId", 10022 },
                { "UIA_AnnotationPatternId", 10023 },
                { "UIA_TextPattern2Id", 10024 },
                { "UIA_StylesPatternId", 10025 },
                { "UIA_SpreadsheetPatternId", 10026 },
                { "UIA_SpreadsheetItemPatternId", 10027 },
                { "UIA_TransformPattern2Id", 10028 },
                { "UIA_TextChildPatternId", 10029 },
                { "UIA_DragPatternId", 10030 },
                { "UIA_DropTargetPatternId", 10031 },
                { "UIA_TextEditPatternId", 10032 },
                { "UIA_CustomNavigationPatternId", 10033 },
                { "UIA_SelectionPattern2Id", 10034 }
            };

            // Each ID has its own try, so a pattern that throws is logged as an error and the next
            // ID is still checked.
            foreach (var patron in patrons)
            {
                try
                {
                    var pattern = element.GetCurrentPattern(patron.Value);
                    if (pattern != null)
                    {
                        _logger.Info($"[{traceId}][{ord}] element {hnwd} SI soporta '{patron.Key}' pattern");
                        // 10018 is the ID the table above lists for
                        // UIA_LegacyIAccessiblePatternId.
                        if (patron.Value == 10018)
                        {
                            PrintLegacy(element, traceId, ord);
                            PrintChilds(element, traceId, ord);
                        }

                    }
                    else
                    {
                        _logger.Info($"[{traceId}][{ord}] element {hnwd} NO soporta '{patron.Key}' pattern");
                    }
                }
                catch( Exception ex ) 
                {

                    _logger.Error($"[{traceId}][{ord}] no get pattern ui for element '{element.CurrentClassName}': {ex.Message}");
                }
            }


        }

        /// <summary>
        /// Depth-first walk of direct children. Each child's subtree is logged before its own
        /// legacy data, so the deepest elements appear first. ord is replaced by the child's index
        /// within its parent, so entries at different depths can share a tag such as [0].
        /// </summary>
        private static void PrintChilds(UIA.IUIAutomationElement element, string traceId, int ord)
        {
            var condition = new UIA.CUIAutomation().CreateTrueCondition();
            // Children only, not all descendants; going deeper comes from the recursive call
            // below.
            UIA.IUIAutomationElementArray childs = element.FindAll(UIA.TreeScope.TreeScope_Children, condition);

            if (childs != null)
            {
                for (int i = 0; i < childs.Length; i++)
                {
                    UIA.IUIAutomationElement child = childs.GetElement(i);
                    _logger.Info($"[{traceId}][{i}] print child");
                    PrintChilds(child, traceId, i);
                    PrintLegacy(child, traceId, i);
                }
            }
        }


        /// <summary>
        /// Logs the legacy accessibility name, role, value, description, state and help of one
        /// element when it supports that pattern.
        /// </summary>
        public static void PrintLegacy(UIA.IUIAutomationElement element, string traceId, int ord = -1)
        {
            // A direct cast lets a null result through to the null check, but an object of any
            // other type would throw InvalidCastException to the caller.
            var iiPattern = (UIA.IUIAutomationLegacyIAccessiblePattern)element.GetCurrentPattern(UIA.UIA_PatternIds.UIA_LegacyIAccessiblePatternId);
            if (iiPattern != null)
            {
                _logger.Info($"[{traceId}][{ord}] element legacy Name: '{iiPattern.CurrentName}'");
                _logger.Info($"[{traceId}][{ord}] element legacy Role: '{iiPattern.CurrentRole}'");
                _logger.Info($"[{traceId}][{ord}] element legacy Value: '{iiPattern.CurrentValue}'");
                _logger.Info($"[{traceId}][{ord}] element legacy Description: '{iiPattern.CurrentDescription}'");
                _logger.Info($"[{traceId}][{ord}] element legacy State: '{iiPattern.CurrentState}'");
                _logger.Info($"[{traceId}][{ord}] element legacy Help: '{iiPattern.CurrentHelp}'");
            }
        }


        /// <summary>
        /// Returns the same fields as GetControlElemtInfo, but Value holds the grid's row and
        /// column counts instead of a text value. It is null when no element is found for hnwd, and
        /// Value is empty when the element has no grid pattern.
        /// </summary>
        public static ControlElementInfo? GetGridElemtInfo(nint hnwd)
        {

            var element = WinUI.GetElementUIAtomationFor(hnwd);
            if (element == null) return null;

            var gridPattern = element.GetCurrentPattern(UIA.UIA_PatternIds.UIA_GridPatternId) as UIA.IUIAutomationGridPattern;
            string grid = string.Empty;
            if (gridPattern != null)
            {
                // With 12 rows and 4 columns it reads "(12:4)".
                grid = $"({gridPattern.CurrentRowCount}:{gridPattern.CurrentColumnCount})";
            }
            var controlElementInfo = new ControlElementInfo
            {
                ControlType = element.CurrentControlType,
                Name = element.CurrentName,
                ClassName = element.CurrentClassName,
                ItemType = element.CurrentItemType,
                Value = grid,
                AutomationId = element.CurrentAutomationId,
                NativeWindowHandle = element.CurrentNativeWindowHandle
            };
            return controlElementInfo;
        }
        /// <summary>
        /// Like GetGridElemtInfo, but for a single cell: Value holds the cell's position from the
        /// grid-item pattern and is empty when the element is not a grid item. Returns null when no
        /// element is found for hnwd.
        /// </summary>
        public static ControlElementInfo? GetGridItemElemtInfo(nint hnwd)
        {

            var element = WinUI.GetElementUIAtomationFor(hnwd);
            if (element == null) return null;

            var gridPattern = element.GetCurrentPattern(UIA.UIA_PatternIds.UIA_GridItemPatternId) as UIA.IUIAutomationGridItemPattern;
            string grid = string.Empty;
            if (gridPattern != null)
            {
                // This is the cell's zero-based row and column; row 3, column 1 gives "(3:1)".
                grid = $"({gridPattern.CurrentRow}:{gridPattern.CurrentColumn})";
            }
            var controlElementInfo = new ControlElementInfo
            {
                ControlType = element.CurrentControlType,
                Name = element.CurrentName,
                ClassName = element.CurrentClassName,
                ItemType = element.CurrentItemType,
                Value = grid,
                AutomationId = element.CurrentAutomationId,
                NativeWindowHandle = element.CurrentNativeWindowHandle
            };
            return controlElementInfo;
        }
    }


}
