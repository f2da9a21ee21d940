using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using Xunit;

// A modal dialog disables every other open window of the process (Mono does so too), so a test
// class whose window is open meanwhile would find its buttons dead: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Test helper: a design surface holding a form, as the forms designer keeps one.</summary>
    internal sealed class Surface : IDisposable
    {
        private readonly DesignSurface surface = new DesignSurface();
        public readonly IDesignerHost Host;

        public Surface()
        {
            surface.BeginLoad(typeof(Form));
            Host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
        }

        public T Create<T>(string name) where T : IComponent
        {
            return (T)Host.CreateComponent(typeof(T), name);
        }

        public void Invoke(IComponent component, string text)
        {
            foreach (DesignerVerb verb in Host.GetDesigner(component).Verbs)
                if (verb.Text == text)
                    verb.Invoke();
        }

        public void Dispose()
        {
            surface.Dispose();
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }
    }

    /// <summary>
    /// Test helper: answers the next modal dialog of type T, from a timer that ticks in the dialog's
    /// message loop. A failed answer closes the dialog; Dispose then rethrows it, or fails when no
    /// such dialog showed. Any other dialog, or one still open after 20 seconds, is closed as a
    /// failure, so that no test waits for a person.
    /// </summary>
    internal sealed class Answer<T> : IDisposable where T : Form
    {
        private readonly Timer timer = new Timer();
        private readonly Action<T> answer;
        private readonly DateTime deadline = DateTime.Now.AddSeconds(20);
        private Exception failure;
        private bool answered;

        public Answer(Action<T> answer)
        {
            this.answer = answer;
            timer.Interval = 50;
            timer.Tick += Tick;
            timer.Start();
        }

        private void Tick(object sender, EventArgs e)
        {
            Form open = null;
            foreach (Form form in Application.OpenForms)
                if (form.Modal && form.Visible)
                    open = form;
            if (open == null)
                return;
            if (!answered && open is T)
            {
                answered = true;
                try
                {
                    answer((T)open);
                }
                catch (Exception x)
                {
                    failure = x;
                    open.Close();
                }
            }
            else if (!(open is T) || DateTime.Now > deadline)
            {
                failure = failure ?? new Exception("unexpected dialog: " + open.Text);
                open.Close();
            }
        }

        public void Dispose()
        {
            timer.Dispose();
            if (failure != null)
                throw failure;
            if (!answered)
                throw new Exception("no " + typeof(T).Name + " showed");
        }
    }
}
