namespace Muxer.BDN {
    
    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    public class BDNEventInlineEffectColorPalette {
        
        private string paletteIDField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string PaletteID {
            get {
                return this.paletteIDField;
            }
            set {
                this.paletteIDField = value;
            }
        }
    }

    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    public class BDNEventEffect {
        
        private string effectIDField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string EffectID {
            get {
                return this.effectIDField;
            }
            set {
                this.effectIDField = value;
            }
        }
    }

    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    public class BDNEvent {
        
        private object[] itemsField;
        
        private object[] items1Field;
        
        private string inTCField;
        
        private string outTCField;
        
        private bool forcedField;
        
        public BDNEvent() {
            this.forcedField = false;
        }
        
        [System.Xml.Serialization.XmlElementAttribute("Text", typeof(BDNEventText))]
        [System.Xml.Serialization.XmlElementAttribute("Graphic", typeof(BDNEventGraphic))]
        public object[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("InlineEffect", typeof(BDNEventInlineEffect))]
        [System.Xml.Serialization.XmlElementAttribute("Effect", typeof(BDNEventEffect))]
        public object[] Items1 {
            get {
                return this.items1Field;
            }
            set {
                this.items1Field = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string InTC {
            get {
                return this.inTCField;
            }
            set {
                this.inTCField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string OutTC {
            get {
                return this.outTCField;
            }
            set {
                this.outTCField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute("false")]
        public string Forced {
            get {
                if ((this.forcedField == true)) {
                    return "true";
                }
                else {
                    return "false";
                }
            }
            set {
                this.forcedField = ((value.ToLower() == "true"));
            }
        }
    }

    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    public class BDNEventText {
        
        private int regionStyleIDField;
        
        private string referenceTextField;
        
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int RegionStyleID {
            get {
                return this.regionStyleIDField;
            }
            set {
                this.regionStyleIDField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ReferenceText {
            get {
                return this.referenceTextField;
            }
            set {
                this.referenceTextField = value;
            }
        }
        
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }

    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    public class BDNEventGraphic {
        
        private BDNEventGraphicType typeField;
        
        private bool autoCropField;
        
        private bool autoSizeField;
        
        private int xField;
        
        private int yField;
        
        private int heightField;
        
        private bool heightFieldSpecified;
        
        private int widthField;
        
        private bool widthFieldSpecified;
        
        private string paletteIDField;
        
        private string referenceTextField;
        
        private string valueField;
        
        public BDNEventGraphic() {
            this.typeField = BDNEventGraphicType.PNG;
            this.autoCropField = true;
            this.autoSizeField = false;
            this.xField = 0;
            this.yField = 0;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(BDNEventGraphicType.PNG)]
        public BDNEventGraphicType Type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool AutoCrop {
            get {
                return this.autoCropField;
            }
            set {
                this.autoCropField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool AutoSize {
            get {
                return this.autoSizeField;
            }
            set {
                this.autoSizeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(0)]
        public int X {
            get {
                return this.xField;
            }
            set {
                this.xField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(0)]
        public int Y {
            get {
                return this.yField;
            }
            set {
                this.yField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int Height {
            get {
                return this.heightField;
            }
            set {
                this.heightField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool HeightSpecified {
            get {
                return this.heightFieldSpecified;
            }
            set {
                this.heightFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int Width {
            get {
                return this.widthField;
            }
            set {
                this.widthField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool WidthSpecified {
            get {
                return this.widthFieldSpecified;
            }
            set {
                this.widthFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string PaletteID {
            get {
                return this.paletteIDField;
            }
            set {
                this.paletteIDField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ReferenceText {
            get {
                return this.referenceTextField;
            }
            set {
                this.referenceTextField = value;
            }
        }
        
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }

    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    public class BDNEventInlineEffect {
        
        private object itemField;
        
        private BDNEventInlineEffectType typeField;
        
        private string offsetStartTCField;
        
        private string offsetEndTCField;
        
        private string durationField;
        
        private BDNEventInlineEffectAnchor anchorField;
        
        private bool anchorFieldSpecified;
        
        private bool inclusiveField;
        
        private int stepsField;
        
        public BDNEventInlineEffect() {
            this.inclusiveField = true;
            this.stepsField = -1;
        }
        
        [System.Xml.Serialization.XmlElementAttribute("Fade", typeof(BDNEffectFade))]
        [System.Xml.Serialization.XmlElementAttribute("Position", typeof(BDNEffectPosition))]
        [System.Xml.Serialization.XmlElementAttribute("Color", typeof(BDNEventInlineEffectColor))]
        [System.Xml.Serialization.XmlElementAttribute("Crop", typeof(BDNEffectCrop))]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public BDNEventInlineEffectType Type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string OffsetStartTC {
            get {
                return this.offsetStartTCField;
            }
            set {
                this.offsetStartTCField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string OffsetEndTC {
            get {
                return this.offsetEndTCField;
            }
            set {
                this.offsetEndTCField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Duration {
            get {
                return this.durationField;
            }
            set {
                this.durationField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public BDNEventInlineEffectAnchor Anchor {
            get {
                return this.anchorField;
            }
            set {
                this.anchorField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool AnchorSpecified {
            get {
                return this.anchorFieldSpecified;
            }
            set {
                this.anchorFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool Inclusive {
            get {
                return this.inclusiveField;
            }
            set {
                this.inclusiveField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(-1)]
        public int Steps {
            get {
                return this.stepsField;
            }
            set {
                this.stepsField = value;
            }
        }
    }

    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    public class BDNEffectFade {
        
        private BDNEffectFadeFadeType fadeTypeField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public BDNEffectFadeFadeType FadeType {
            get {
                return this.fadeTypeField;
            }
            set {
                this.fadeTypeField = value;
            }
        }
    }

    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    public class BDNEffectPosition {
        
        private bool isRelativeField;
        
        private bool isDeltaField;
        
        private int xField;
        
        private int yField;
        
        public BDNEffectPosition() {
            this.isRelativeField = false;
            this.isDeltaField = false;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool IsRelative {
            get {
                return this.isRelativeField;
            }
            set {
                this.isRelativeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool IsDelta {
            get {
                return this.isDeltaField;
            }
            set {
                this.isDeltaField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int X {
            get {
                return this.xField;
            }
            set {
                this.xField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int Y {
            get {
                return this.yField;
            }
            set {
                this.yField = value;
            }
        }
    }

    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    public class BDNEventInlineEffectColor {
        
        private object itemField;
        
        private bool isRelativeField;
        
        public BDNEventInlineEffectColor() {
            this.isRelativeField = false;
        }
        
        [System.Xml.Serialization.XmlElementAttribute("Factor", typeof(BDNEventInlineEffectColorFactor))]
        [System.Xml.Serialization.XmlElementAttribute("Palette", typeof(BDNEventInlineEffectColorPalette))]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool IsRelative {
            get {
                return this.isRelativeField;
            }
            set {
                this.isRelativeField = value;
            }
        }
    }

    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class BDNEventInlineEffectColorFactor {
        
        private BDNEventInlineEffectColorFactorColorMode colorModeField;
        
        private double y_RField;
        
        private double cb_GField;
        
        private double cr_BField;
        
        private double t_AField;
        
        public BDNEventInlineEffectColorFactor() {
            this.colorModeField = BDNEventInlineEffectColorFactorColorMode.RGB;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(BDNEventInlineEffectColorFactorColorMode.RGB)]
        public BDNEventInlineEffectColorFactorColorMode ColorMode {
            get {
                return this.colorModeField;
            }
            set {
                this.colorModeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double Y_R {
            get {
                return this.y_RField;
            }
            set {
                this.y_RField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double Cb_G {
            get {
                return this.cb_GField;
            }
            set {
                this.cb_GField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double Cr_B {
            get {
                return this.cr_BField;
            }
            set {
                this.cr_BField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double T_A {
            get {
                return this.t_AField;
            }
            set {
                this.t_AField = value;
            }
        }
    }

    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    public class BDNEffectCrop {
        
        private bool isRelativeField;
        
        private bool isRectField;
        
        private int x_LeftField;
        
        private int y_TopField;
        
        private int width_RightField;
        
        private int height_BottomField;
        
        public BDNEffectCrop() {
            this.isRelativeField = false;
            this.isRectField = false;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool IsRelative {
            get {
                return this.isRelativeField;
            }
            set {
                this.isRelativeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool IsRect {
            get {
                return this.isRectField;
            }
            set {
                this.isRectField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int X_Left {
            get {
                return this.x_LeftField;
            }
            set {
                this.x_LeftField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int Y_Top {
            get {
                return this.y_TopField;
            }
            set {
                this.y_TopField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int Width_Right {
            get {
                return this.width_RightField;
            }
            set {
                this.width_RightField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int Height_Bottom {
            get {
                return this.height_BottomField;
            }
            set {
                this.height_BottomField = value;
            }
        }
    }
}
