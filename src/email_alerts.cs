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
public class email_alerts
{
    private string urlField;
    private email_alertsApplication_update application_updateField;
    private email_alertsFirmware_update firmware_updateField;
    private email_alertsDrive_full drive_fullField;
    private email_alertsTemperature temperatureField;
    private email_alertsSmart smartField;
    private email_alertsLife lifeField;

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string url
    {
        get { return urlField; }
        set { urlField = value; }
    }

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public email_alertsApplication_update application_update
    {
        get { return application_updateField; }
        set { application_updateField = value; }
    }

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public email_alertsFirmware_update firmware_update
    {
        get { return firmware_updateField; }
        set { firmware_updateField = value; }
    }

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public email_alertsDrive_full drive_full
    {
        get { return drive_fullField; }
        set { drive_fullField = value; }
    }

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public email_alertsTemperature temperature
    {
        get { return temperatureField; }
        set { temperatureField = value; }
    }

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public email_alertsSmart smart
    {
        get { return smartField; }
        set { smartField = value; }
    }

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public email_alertsLife life
    {
        get { return lifeField; }
        set { lifeField = value; }
    }
}

[Serializable]
[GeneratedCode("xsd", "4.0.30319.1")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
public class email_alertsApplication_update
{
    private string frequencyField;
    private string max_timeField;

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string frequency
    {
        get { return frequencyField; }
        set { frequencyField = value; }
    }

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string max_time
    {
        get { return max_timeField; }
        set { max_timeField = value; }
    }
}

[Serializable]
[GeneratedCode("xsd", "4.0.30319.1")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
public class email_alertsFirmware_update
{
    private string frequencyField;
    private string max_timeField;

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string frequency
    {
        get { return frequencyField; }
        set { frequencyField = value; }
    }

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string max_time
    {
        get { return max_timeField; }
        set { max_timeField = value; }
    }
}

[Serializable]
[GeneratedCode("xsd", "4.0.30319.1")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
public class email_alertsDrive_full
{
    private string frequencyField;
    private string max_timeField;

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string frequency
    {
        get { return frequencyField; }
        set { frequencyField = value; }
    }

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string max_time
    {
        get { return max_timeField; }
        set { max_timeField = value; }
    }
}

[Serializable]
[GeneratedCode("xsd", "4.0.30319.1")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
public class email_alertsTemperature
{
    private string frequencyField;
    private string max_timeField;

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string frequency
    {
        get { return frequencyField; }
        set { frequencyField = value; }
    }

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string max_time
    {
        get { return max_timeField; }
        set { max_timeField = value; }
    }
}

[Serializable]
[GeneratedCode("xsd", "4.0.30319.1")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
public class email_alertsSmart
{
    private string frequencyField;
    private string max_timeField;

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string frequency
    {
        get { return frequencyField; }
        set { frequencyField = value; }
    }

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string max_time
    {
        get { return max_timeField; }
        set { max_timeField = value; }
    }
}

[Serializable]
[GeneratedCode("xsd", "4.0.30319.1")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
public class email_alertsLife
{
    private string frequencyField;
    private string max_timeField;

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string frequency
    {
        get { return frequencyField; }
        set { frequencyField = value; }
    }

    [XmlElement(Form = XmlSchemaForm.Unqualified)]
    public string max_time
    {
        get { return max_timeField; }
        set { max_timeField = value; }
    }
}
