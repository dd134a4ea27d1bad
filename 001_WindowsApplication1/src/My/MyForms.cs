/*
 * Holds the lazily created Form1 instance that MyApplication uses as its main form, recreating it
 * whenever it is missing or disposed. Reading Form1 goes through Create__Instance__, which builds
 * a form on demand and keeps a per-thread table so that a form type that asks for itself while
 * being constructed fails. Assigning null disposes the current form and clears the field, so the
 * next read builds a fresh one.
 */
using System;
using WindowsApplication1.My;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace WindowsApplication1.My
{
    internal sealed partial class MyProject
    {
        [global::Microsoft.VisualBasic.MyGroupCollection("System.Windows.Forms.Form", "Create__Instance__", "Dispose__Instance__", "My.MyProject.Forms")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        internal sealed class MyForms
        {
            public Form1 m_Form1;

            /// <summary>
            /// ThreadStatic gives each thread its own table of form types under construction; it
            /// starts null and is allocated on first use.
            /// </summary>
            [ThreadStatic()]
            private static System.Collections.Hashtable m_FormBeingCreated;

            public Form1 Form1
            {
                [DebuggerNonUserCode()]
                get
                {
                    m_Form1 = Create__Instance__<Form1>(m_Form1);
                    return m_Form1;
                }

                [DebuggerNonUserCode()]
                set
                {
                    // Assigning the current value, including null over null, does nothing, so
                    // Dispose__Instance__ only ever receives a non-null form.
                    if (value == m_Form1)
                        return;
                    if (value != null)
                        throw new ArgumentException("Property can only be set to Nothing");
                    Dispose__Instance__<Form1>(ref m_Form1);
                }
            }

            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            private static T Create__Instance__<T>(T Instance) where T : Form, new()
            {
                bool SetProjectError(System.Exception exception)
                {
                    ProjectData.SetProjectError(exception);
                    return true;
                }

                // A disposed form is treated like a missing one, so a closed form is replaced on
                // the next read.
                if (Instance is null || Instance.IsDisposed)
                {
                    if (m_FormBeingCreated is object)
                    {
                        // If T's constructor reads the same property, this thread finds T already
                        // registered and throws instead of recursing forever.
                        if (m_FormBeingCreated.ContainsKey(typeof(T)))
                        {
                            throw new InvalidOperationException(Utils.GetResourceString("WinForms_RecursiveFormCreate"));
                        }
                    }
                    else
                    {
                        m_FormBeingCreated = new System.Collections.Hashtable();
                    }

                    m_FormBeingCreated.Add(typeof(T), null);
                    try
                    {
                        try
                        {
                            // Generic new T() goes through Activator, which wraps constructor
                            // exceptions in TargetInvocationException.
                            return new T();
                        }
                        catch (System.Reflection.TargetInvocationException ex) when (SetProjectError(ex) && ex.InnerException is object)
                        {
                            // The filter records the exception with ProjectData and always returns
                            // true, so the catch matches only when an inner exception exists; that
                            // inner exception is rethrown, wrapped with a resource message.
                            const string ResourceSeeInnerExceptionId = "WinForms_SeeInnerException";
                            string resourceSeeInnerExceptionMessage = Utils.GetResourceString(ResourceSeeInnerExceptionId, ex.InnerException.Message);
                            throw new InvalidOperationException(resourceSeeInnerExceptionMessage, ex.InnerException);
                        }
                    }
                    finally
                    {
                        // Removing the type in finally lets a later creation proceed even after
                        // the constructor threw.
                        m_FormBeingCreated.Remove(typeof(T));
                    }
                }

                return Instance;
            }

            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            private void Dispose__Instance__<T>(ref T instance) where T : Form
            {
                instance.Dispose();
                // Clearing the caller's field makes the next Form1 read build a new form.
                instance = default;
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
            [System.Diagnostics.DebuggerHidden()]
            public override bool Equals(object o)
            {
                return base.Equals(RuntimeHelpers.GetObjectValue(o));
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
            [System.Diagnostics.DebuggerHidden()]
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
            [System.Diagnostics.DebuggerHidden()]
            internal new System.Type GetType()
            {
                // Hides object.GetType; because the class is sealed, the result matches the
                // runtime type.
                return typeof(MyProject.MyForms);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
            [System.Diagnostics.DebuggerHidden()]
            public override string ToString()
            {
                return base.ToString();
            }
        }
    }
}
