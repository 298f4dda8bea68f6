[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
[System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
public class DefaultList
{
    private string defaultPageField;

    private string[] saveFileField;

    public string DefaultPage
    {
        get
        {
            return this.defaultPageField;
        }
        set
        {
            this.defaultPageField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute("SaveFile")]
    public string[] SaveFile
    {
        get
        {
            return this.saveFileField;
        }
        set
        {
            this.saveFileField = value;
        }
    }
}
