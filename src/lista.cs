using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Schema;
using System.Xml.Serialization;

[Serializable]
[GeneratedCode("xsd", "4.0.30319.1")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class lista
{
    private listaApplication_Installer application_InstallerField;

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public listaApplication_Installer Application_Installer
    {
        get { return application_InstallerField; }
        set { application_InstallerField = value; }
    }
}

[Serializable]
[GeneratedCode("xsd", "4.0.30319.1")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
public class listaApplication_Installer
{
    private string versionField;

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string version
    {
        get { return versionField; }
        set { versionField = value; }
    }
}
