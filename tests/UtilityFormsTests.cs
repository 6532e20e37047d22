/*
 * Runs the WinForms helpers of Utility on a UI thread built for each test, inside a shown form so
 * window handles exist. Message boxes block their caller, so PressWhenShown starts a timer before
 * each one. The modal loop of the box keeps that timer ticking, and the timer reads what the box
 * shows and then closes it. Failures on the UI thread are captured and rethrown on the test thread
 * with their stack.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using DynamicClient;
using Xunit;

/// <summary>
/// Utility's WinForms jobs, each run on a UI thread of its own with a shown form; message boxes are closed from a timer
/// </summary>
public class UtilityFormsTests
{
    /// <summary>
    /// What an open message box showed
    /// </summary>
    private class MessageBoxSeen
    {
        /// <summary>
        /// These fields are filled in from a timer tick on the UI thread, so they are only read
        /// after the blocking call that opened the box has returned.
        /// </summary>
        public Form Owner;
        public string Title;
        public string Text;
    }

    /// <summary>
    /// Runs body on a new UI thread, once its form is shown, and rethrows what it threw
    /// </summary>
    private static void OnUiThread(Action<Form> body)
    {
        ExceptionDispatchInfo error = null;
        Thread thread = new Thread(() =>
        {
            // Its title is what the message boxes are expected to take when no title is given.
            Form form = new Form { Text = "Owner form" };
            form.Shown += (s, e) =>
            {
                try
                {
                    // The body runs from Shown so the form's handle exists, which Invoke and
                    // BeginInvoke on it need.
                    body(form);
                }
                catch (Exception x)
                {
                    error = ExceptionDispatchInfo.Capture(x);
                }
                // Closing the form ends Application.Run and lets the thread finish, even when the
                // body threw.
                form.Close();
            };
            Application.Run(form);
        });
        // WinForms windows and message boxes need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        // A background thread cannot keep the test process alive if it hangs past the join
        // timeout.
        thread.IsBackground = true;
        thread.Start();
        Assert.True(thread.Join(30000), "UI thread hung");
        // Join has returned, so the error written on the UI thread is visible here.
        if (error != null) error.Throw();
    }

    /// <summary>
    /// Handles the window messages for a while
    /// </summary>
    private static void Pump(int ms)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // Sleeping between passes keeps the loop from spinning while it waits on timers and
        // invoked calls.
        while (watch.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Presses the button of the next message box that opens, from a timer, and tells what the box showed
    /// </summary>
    private static MessageBoxSeen PressWhenShown(DialogResult button)
    {
        MessageBoxSeen seen = new MessageBoxSeen();
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            // This depends on the type name and private field of the runtime's message box form;
            // without them no box is found or the text read fails.
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
            if (box == null) return;
            // Disposing on the first hit makes each timer close exactly one box, so each call must
            // come right before the call that opens its box.
            timer.Dispose();
            seen.Owner = box.Owner;
            seen.Title = box.Text;
            seen.Text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            // Setting DialogResult closes the modal box and makes the blocked caller return that
            // button.
            box.DialogResult = button;
        };
        timer.Start();
        return seen;
    }

    [Fact]
    public void SafeInvokeRunsOnTheControlsThread()
    {
        OnUiThread(form =>
        {
            Thread uiThread = Thread.CurrentThread, ranOn = null;
            Thread caller = new Thread(() => form.SafeInvoke(() => ranOn = Thread.CurrentThread));
            caller.Start();
            while (caller.IsAlive) Pump(10);

            Control disposed = new Control();
            disposed.Dispose();
            bool ran = false;
            // The test expects nothing to run on a disposed control, and no exception to be
            // thrown.
            disposed.SafeInvoke(() => ran = true);

            Assert.Same(uiThread, ranOn);
            Assert.False(ran);
        });
    }

    [Fact]
    public void SafeInvokeShowsTheErrorInAMessageBox()
    {
        OnUiThread(form =>
        {
            MessageBoxSeen seen = PressWhenShown(DialogResult.OK);

            form.SafeInvoke(() => { throw new InvalidOperationException("action failed"); });

            Assert.Equal("action failed", seen.Text);
        });
    }

    [Fact]
    public void SetTimeoutRunsOnceAfterTheInterval()
    {
        OnUiThread(form =>
        {
            int timeouts = 0, yields = 0, handlers = 0, afterDispose = 0;
            Control gone = new Control();
            Stopwatch watch = Stopwatch.StartNew();
            long firedAt = 0;

            form.SetTimeout(100, () => { timeouts++; firedAt = watch.ElapsedMilliseconds; });
            form.SetYield(() => yields++);
            Utility.SetTimeout(20, (s, e) => handlers++);
            // The control is disposed before its timeout is due, so the callback must never run.
            gone.SetTimeout(20, () => afterDispose++);
            gone.Dispose();
            Pump(400);

            // After 400 ms each live timeout has fired exactly once and the disposed control's
            // none.
            Assert.Equal(new[] { 1, 1, 1, 0 }, new[] { timeouts, yields, handlers, afterDispose });
            // A floor of 90 rather than 100 leaves room for timer granularity.
            Assert.True(firedAt >= 90, "fired after " + firedAt + " ms");
        });
    }

    [Fact]
    public void ShowChildDialogCentresOnTheParentWithItsIcon()
    {
        OnUiThread(form =>
        {
            Button child = new Button();
            form.Controls.Add(child);
            form.Icon = new Icon(SystemIcons.Question, 32, 32);
            Form dialog = new Form { Size = new Size(200, 100) };
            Rectangle bounds = Rectangle.Empty;
            dialog.Shown += (s, e) =>
            {
                bounds = dialog.Bounds;
                // Setting DialogResult closes the modal dialog as soon as it is shown, so
                // ShowChildDialog returns Yes.
                dialog.DialogResult = DialogResult.Yes;
            };

            Assert.Equal(DialogResult.Yes, dialog.ShowChildDialog(child));
            Assert.False(dialog.ShowInTaskbar);
            Assert.Same(form.Icon, dialog.Icon);
            Point centre = new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
            Point parentCentre = new Point(form.Left + form.Width / 2, form.Top + form.Height / 2);
            // Centring is checked to within 2 pixels: for a 300 by 300 parent at (100, 100) with
            // centre (250, 250), the 200 by 100 dialog should sit at (150, 200).
            Assert.InRange(centre.X - parentCentre.X, -2, 2);
            Assert.InRange(centre.Y - parentCentre.Y, -2, 2);
        });
    }

    [Fact]
    public void AlertAndConfirmAreOwnedByTheFormAndCarryItsTitle()
    {
        OnUiThread(form =>
        {
            Button child = new Button();
            form.Controls.Add(child);

            MessageBoxSeen alert = PressWhenShown(DialogResult.OK);
            // A non-string argument is shown through its string form, so 42 appears as "42".
            child.Alert(42);
            MessageBoxSeen titled = PressWhenShown(DialogResult.OK);
            child.Alert("hello", "A title");
            // The first Confirm is answered OK, and only the second box's details are kept.
            PressWhenShown(DialogResult.OK);
            bool confirmed = child.Confirm("Sure?");
            MessageBoxSeen confirm = PressWhenShown(DialogResult.Cancel);
            bool cancelled = child.Confirm("Sure?");

            Assert.Same(form, alert.Owner);
            Assert.Equal("Owner form", alert.Title);
            Assert.Equal("42", alert.Text);
            Assert.Equal("A title", titled.Title);
            Assert.Same(form, confirm.Owner);
            Assert.Equal("Owner form", confirm.Title);
            Assert.True(confirmed);
            Assert.False(cancelled);
        });
    }

    [Fact]
    public void ShowExceptionShowsOnlyTheMessageOfAnApplicationException()
    {
        OnUiThread(form =>
        {
            Exception plain = new InvalidOperationException("plain failure");
            Button child = new Button();
            form.Controls.Add(child);

            MessageBoxSeen service = PressWhenShown(DialogResult.OK);
            // A ServiceException whose remote type is ApplicationException shows only its message,
            // under the default title "Error".
            Utility.ShowException(child, new ServiceException("refused", "System.ApplicationException", "trace"));
            MessageBoxSeen other = PressWhenShown(DialogResult.OK);
            Utility.ShowException(form, plain, "Failure");

            Assert.Same(form, service.Owner);
            Assert.Equal("Error", service.Title);
            Assert.Equal("refused", service.Text);
            Assert.Equal("Failure", other.Title);
            // Any other exception shows its full ToString text, stack included.
            Assert.Equal(plain.ToString(), other.Text);
        });
    }
}
