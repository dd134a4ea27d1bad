using System;
using WindowsApplication1.My;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic.Devices;
using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.VisualBasic;
using System.ComponentModel;
using System.Diagnostics;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;

namespace WindowsApplication1.My
{
    [global::Microsoft.VisualBasic.HideModuleName()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "8.0.0.0")]
    [StandardModule()]
    internal sealed partial class MyProject
    {
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [ComVisible(false)]
        internal sealed class ThreadSafeObjectProvider<T> where T : new()
        {
            [System.Diagnostics.DebuggerHidden()]
            internal T GetInstance
            {
                get
                {
                    if (m_ThreadStaticValue is null)
                    {
                        m_ThreadStaticValue = new T();
                    }

                    return m_ThreadStaticValue;
                }
            }
            [ThreadStatic()]
            private static T m_ThreadStaticValue;
        }



        static readonly ThreadSafeObjectProvider<MyComputer> m_ComputerObjectProvider = new ThreadSafeObjectProvider<MyComputer>();

        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.Computer")]
        internal static MyComputer Computer
        {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get
            {
                return m_ComputerObjectProvider.GetInstance;
            }
        }

        static readonly ThreadSafeObjectProvider<MyApplication> m_AppObjectProvider = new ThreadSafeObjectProvider<MyApplication>();

        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.Application")]
        internal static MyApplication Application
        {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get
            {
                return m_AppObjectProvider.GetInstance;
            }
        }

        static readonly ThreadSafeObjectProvider<User> m_UserObjectProvider = new ThreadSafeObjectProvider<User>();

        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.User")]
        internal static User User
        {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get
            {
                return m_UserObjectProvider.GetInstance;
            }
        }

        static ThreadSafeObjectProvider<MyForms> m_MyFormsObjectProvider = new ThreadSafeObjectProvider<MyForms>();

        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.Forms")]
        internal static MyForms Forms
        {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get
            {
                return m_MyFormsObjectProvider.GetInstance;
            }
        }

        private readonly static ThreadSafeObjectProvider<MyWebServices> m_MyWebServicesObjectProvider = new ThreadSafeObjectProvider<MyWebServices>();

        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.WebServices")]
        internal static MyWebServices WebServices
        {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get
            {
                return m_MyWebServicesObjectProvider.GetInstance;
            }
        }
    }
}

namespace WindowsApplication1.My
{
    [EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    [DebuggerNonUserCode()]
    internal sealed partial class InternalXmlHelper
    {
        [EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private InternalXmlHelper()
        {
        }

        [System.Runtime.CompilerServices.SpecialName()]
        public static string get_Value(System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> source)
        {
            foreach (var e in source)
                return e.Value;
            return null;
        }

        [System.Runtime.CompilerServices.SpecialName()]
        public static void set_Value(System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> source, string value)
        {
            foreach (var e in source)
            {
                e.Value = value;
                break;
            }
        }

        [System.Runtime.CompilerServices.SpecialName()]
        public static string get_AttributeValue(System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> source, System.Xml.Linq.XName name)
        {
            foreach (var e in source)
                return (string)e.Attribute(name);
            return null;
        }

        [System.Runtime.CompilerServices.SpecialName()]
        public static void set_AttributeValue(System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> source, System.Xml.Linq.XName name, string value)
        {
            foreach (var e in source)
            {
                e.SetAttributeValue(name, value);
                break;
            }
        }

        [System.Runtime.CompilerServices.SpecialName()]
        public static string get_AttributeValue(System.Xml.Linq.XElement source, System.Xml.Linq.XName name)
        {
            return (string)source.Attribute(name);
        }

        [System.Runtime.CompilerServices.SpecialName()]
        public static void set_AttributeValue(System.Xml.Linq.XElement source, System.Xml.Linq.XName name, string value)
        {
            source.SetAttributeValue(name, value);
        }

        [EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static System.Xml.Linq.XAttribute CreateAttribute(System.Xml.Linq.XName name, object value)
        {
            if (value is null)
                return null;
            return new System.Xml.Linq.XAttribute(name, value);
        }

        [EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static System.Xml.Linq.XAttribute CreateNamespaceAttribute(System.Xml.Linq.XName name, System.Xml.Linq.XNamespace ns)
        {
            var a = new System.Xml.Linq.XAttribute(name, ns.NamespaceName);
            a.AddAnnotation(ns);
            return a;
        }

        [EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static object RemoveNamespaceAttributes(string[] inScopePrefixes, System.Xml.Linq.XNamespace[] inScopeNs, System.Collections.Generic.List<System.Xml.Linq.XAttribute> attributes, object obj)
        {
            if (obj != null)
            {
                {
                    var withBlock = obj as System.Xml.Linq.XElement;
                    if (withBlock != null)
                    {
                        return RemoveNamespaceAttributes(inScopePrefixes, inScopeNs, attributes, withBlock);
                    }
                }

                {
                    var withBlock1 = obj as System.Collections.IEnumerable;
                    if (withBlock1 != null)
                    {
                        return RemoveNamespaceAttributes(inScopePrefixes, inScopeNs, attributes, withBlock1);
                    }
                }
            }

            return obj;
        }

        [EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static System.Xml.Linq.XElement RemoveNamespaceAttributes(string[] inScopePrefixes, System.Xml.Linq.XNamespace[] inScopeNs, System.Collections.Generic.List<System.Xml.Linq.XAttribute> attributes, System.Xml.Linq.XElement e)
        {
            if (e != null)
            {
                var attr = e.FirstAttribute;
                while (attr != null)
                {
                    var nextAttr = attr.NextAttribute;
                    if (attr.IsNamespaceDeclaration)
                    {
                        var ns = attr.Annotation<System.Xml.Linq.XNamespace>();
                        string name = attr.Name.LocalName;
                        if (ns != null)
                        {
                            if (inScopePrefixes != null & inScopeNs != null)
                            {
                                int i = 0;
                                int n = inScopePrefixes.Length - 1;
                                while (i <= n)
                                {
                                    var p = inScopePrefixes[i];
                                    var nsDecl = inScopeNs[i];
                                    if (name.Equals(p))
                                    {
                                        if (ns == nsDecl)
                                        {
                                            attr.Remove();
                                        }
                                        attr = null;
                                        break;
                                    }
                                    i = checked(i + 1);
                                }
                            }

                            if (attr != null)
                            {
                                if (attributes != null)
                                {
                                    int i = 0;
                                    int n = attributes.Count - 1;
                                    while (i <= n)
                                    {
                                        var inScopeAttr = attributes[i];
                                        string inScopeAttrName = inScopeAttr.Name.LocalName;
                                        var inScopeAttrNs = inScopeAttr.Annotation<System.Xml.Linq.XNamespace>();
                                        if (inScopeAttrNs != null)
                                        {
                                            if (name.Equals(inScopeAttrName))
                                            {
                                                if (ns == inScopeAttrNs)
                                                {
                                                    attr.Remove();
                                                }

                                                attr = null;
                                                break;
                                            }
                                        }
                                        i = checked(i + 1);
                                    }
                                }

                                if (attr != null)
                                {
                                    attr.Remove();
                                    attributes.Add(attr);
                                }
                            }
                        }
                    }
                    attr = nextAttr;
                }
            }
            return e;
        }

        [EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [DebuggerNonUserCode()]
        private sealed class RemoveNamespaceAttributesClosure
        {
            private readonly string[] m_inScopePrefixes;
            private readonly System.Xml.Linq.XNamespace[] m_inScopeNs;
            private readonly System.Collections.Generic.List<System.Xml.Linq.XAttribute> m_attributes;

            [EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
            internal RemoveNamespaceAttributesClosure(string[] inScopePrefixes, System.Xml.Linq.XNamespace[] inScopeNs, System.Collections.Generic.List<System.Xml.Linq.XAttribute> attributes)
            {
                m_inScopePrefixes = inScopePrefixes;
                m_inScopeNs = inScopeNs;
                m_attributes = attributes;
            }

            [EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
            internal System.Xml.Linq.XElement ProcessXElement(System.Xml.Linq.XElement elem)
            {
                return InternalXmlHelper.RemoveNamespaceAttributes(m_inScopePrefixes, m_inScopeNs, m_attributes, elem);
            }

            [EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
            internal object ProcessObject(object obj)
            {
                {
                    var withBlock = obj as System.Xml.Linq.XElement;
                    if (withBlock != null)
                        return InternalXmlHelper.RemoveNamespaceAttributes(m_inScopePrefixes, m_inScopeNs, m_attributes, withBlock);
                }
                return obj;
            }
        }
    }
}
