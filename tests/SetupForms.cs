using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Forms in Mono's Windows Forms are made on one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GroundControl.WebSetup.Tests
{
    // The program's window, Program+SetupForm, is private: created and called through reflection.
    static class SetupForms
    {
        static readonly Type FormType = Assembly.Load("GroundControl.WebSetup").GetType("GroundControl.WebSetup.Program+SetupForm", true);

        public static Form Create(string uiCulture = "en-US")
        {
            CultureInfo before = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = new CultureInfo(uiCulture);
            try { return (Form)Activator.CreateInstance(FormType, true); }
            finally { CultureInfo.CurrentUICulture = before; }
        }

        public static object Call(Form form, string method, params object[] args)
        {
            return FormType.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
        }
    }
}
