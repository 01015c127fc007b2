namespace XEventsProfiler.XML {
    using System.Linq;
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class pred_leafGlobal {
        
        private string moduleField;
        
        private string packageField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string module {
            get {
                return this.moduleField;
            }
            set {
                this.moduleField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string package {
            get {
                return this.packageField;
            }
            set {
                this.packageField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }

        public override string ToString() {
            return string.Format("[{0}].[{1}]", this.package, this.name);
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class boolean_expr {

        private object itemField;

        private ItemChoiceType itemElementNameField;

        private object item1Field;

        private Item1ChoiceType item1ElementNameField;

        [System.Xml.Serialization.XmlElementAttribute("and", typeof(boolean_expr), Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("leaf", typeof(pred_leaf), Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("not", typeof(unary_expr), Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("or", typeof(boolean_expr), Order=0)]
        [System.Xml.Serialization.XmlChoiceIdentifierAttribute("ItemElementName")]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ItemChoiceType ItemElementName {
            get {
                return this.itemElementNameField;
            }
            set {
                this.itemElementNameField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("and", typeof(boolean_expr), Order=2)]
        [System.Xml.Serialization.XmlElementAttribute("leaf", typeof(pred_leaf), Order=2)]
        [System.Xml.Serialization.XmlElementAttribute("not", typeof(unary_expr), Order=2)]
        [System.Xml.Serialization.XmlElementAttribute("or", typeof(boolean_expr), Order=2)]
        [System.Xml.Serialization.XmlChoiceIdentifierAttribute("Item1ElementName")]
        public object Item1 {
            get {
                return this.item1Field;
            }
            set {
                this.item1Field = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public Item1ChoiceType Item1ElementName {
            get {
                return this.item1ElementNameField;
            }
            set {
                this.item1ElementNameField = value;
            }
        }

        [XmlIgnoreAttribute()]
        public string parentOperation = "<OP>";
        
        public override string ToString() {

            #region parentheses

            string operationFormat = "(({0}) {1} ({2}))";

            #endregion

            #region left

            string leftStr = "";

            switch (this.ItemElementName) {
                case ItemChoiceType.and:
                case ItemChoiceType.or:
                    boolean_expr be1 = this.Item as boolean_expr;
                    be1.parentOperation = this.ItemElementName == ItemChoiceType.and ? "and" : "or";
                    leftStr = be1.ToString();
                    break;
                case ItemChoiceType.not:
                    leftStr = string.Format("(not {0})", this.Item);
                    break;
                case ItemChoiceType.leaf:
                    leftStr = (this.Item as pred_leaf).ToString();
                    break;
                default:
                    break;
            }

            #endregion

            #region right
            string rightStr = "";

            switch (this.Item1ElementName) {
                case Item1ChoiceType.and:
                case Item1ChoiceType.or:
                    boolean_expr be1 = this.Item1 as boolean_expr;
                    be1.parentOperation = this.Item1ElementName == Item1ChoiceType.and ? "and" : "or";
                    rightStr = be1.ToString();
                    break;
                case Item1ChoiceType.not:
                    rightStr = string.Format("(not {0})", this.Item1);
                    break;
                case Item1ChoiceType.leaf:
                    rightStr = (this.Item1 as pred_leaf).ToString();
                    break;
                default:
                    break;
            }
            #endregion

            return string.Format(operationFormat, leftStr, this.parentOperation, rightStr);
        }

        internal bool eval(System.DateTimeOffset val) {
            bool leftBool = false, rightBool = false;
            switch (this.ItemElementName) {
                case ItemChoiceType.and:
                case ItemChoiceType.or: {
                        boolean_expr be1 = this.Item as boolean_expr;
                        be1.parentOperation = this.ItemElementName == ItemChoiceType.and ? "and" : "or";
                        leftBool = be1.eval(val);
                        break;
                    }
                case ItemChoiceType.not: {
                        leftBool = !(this.Item as unary_expr).eval(val);
                        break;
                    }
                case ItemChoiceType.leaf: {
                        leftBool = (this.Item as pred_leaf).eval(val);
                        break;
                    }
                default:
                    break;
            }

            if (this.parentOperation == "and") { // full condition is of the form A and B
                if (leftBool == false) {
                    return false;
                }
            }

            switch (this.Item1ElementName) {
                case Item1ChoiceType.and:
                case Item1ChoiceType.or: {
                        boolean_expr be1 = this.Item1 as boolean_expr;
                        be1.parentOperation = this.Item1ElementName == Item1ChoiceType.and ? "and" : "or";
                        rightBool = be1.eval(val);
                        break;
                    }
                case Item1ChoiceType.not: {
                        rightBool = !(this.Item1 as unary_expr).eval(val);
                        break;
                    }
                case Item1ChoiceType.leaf: {
                        rightBool = (this.Item1 as pred_leaf).eval(val);
                        break;
                    }
                default:
                    break;
            }

            if (this.parentOperation == "and") { // full condition is of the form A and B
                // at this point we IMPLY left is true
                if (leftBool) { // left is true
                    return rightBool;
                } else { // left is false
                    return false;
                }
            } else { // full condition is of operation A or B
                // at this point we do not know whether left is true or false
                if (leftBool) { // if left is true, return true because of the or operation
                    return true;
                } else { // if left is false, return right
                    return rightBool;
                }
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    public class unary_expr {
        
        private object itemField;
        
        private ItemChoiceType1 itemElementNameField;
        
        [System.Xml.Serialization.XmlElementAttribute("and", typeof(boolean_expr))]
        [System.Xml.Serialization.XmlElementAttribute("leaf", typeof(pred_leaf))]
        [System.Xml.Serialization.XmlElementAttribute("not", typeof(unary_expr))]
        [System.Xml.Serialization.XmlElementAttribute("or", typeof(boolean_expr))]
        [System.Xml.Serialization.XmlChoiceIdentifierAttribute("ItemElementName")]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ItemChoiceType1 ItemElementName {
            get {
                return this.itemElementNameField;
            }
            set {
                this.itemElementNameField = value;
            }
        }

        public override string ToString() {
            string returnstr = "";

            #region operation

            switch (this.ItemElementName) {
                case ItemChoiceType1.and:
                case ItemChoiceType1.or:
                    boolean_expr be1 = this.Item as boolean_expr;
                    be1.parentOperation = this.ItemElementName == ItemChoiceType1.and ? "and" : "or";
                    returnstr = this.Item.ToString();
                    break;
                case ItemChoiceType1.not: {
                        returnstr = string.Format("(not {0})", this.Item);
                        break;
                    }
                case ItemChoiceType1.leaf:
                    returnstr = (this.Item as pred_leaf).ToString();
                    break;
                default:
                    break;
            }
            #endregion

            return returnstr;
        }

        public bool eval(System.DateTimeOffset val) {
            switch (this.ItemElementName) {
                case ItemChoiceType1.and:
                case ItemChoiceType1.or:
                    boolean_expr be1 = this.Item as boolean_expr;
                    be1.parentOperation = this.ItemElementName == ItemChoiceType1.and ? "and" : "or";
                    return be1.eval(val);
                case ItemChoiceType1.not:
                    return !(this.Item as unary_expr).eval(val);
                case ItemChoiceType1.leaf:
                    return (this.Item as pred_leaf).eval(val);
                default:
                    return true; // equivalent of "1" predicate, which is TRUE
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class melretro_grid {
        
        private System.Collections.Generic.List<melretro_gridcolumnsColumn> headerRowField;

        [System.Xml.Serialization.XmlArrayItemAttribute("column", IsNullable=false)]
        public System.Collections.Generic.List<melretro_gridcolumnsColumn> headerRow {
            get {
                return this.headerRowField;
            }
            set {
                this.headerRowField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class melretro_gridcolumnsColumn {
        
        private string docField;
        
        private unary_expr predicateField;
        
        private string nameField;
        
        private uint widthField = 50;
        
        private melretro_column_type typeField;
        
        private bool showField = true;
        
        private bool excludeEmptyField = false;

        [XmlIgnoreAttribute()]
        public System.Collections.Generic.List<UIPredicate> UIPredicates = new System.Collections.Generic.List<UIPredicate>();

        [XmlIgnoreAttribute()]
        public int ShowCount = 0;
        
        public string doc {
            get {
                return this.docField;
            }
            set {
                this.docField = value;
            }
        }
        
        public unary_expr predicate {
            get {
                return this.predicateField;
            }
            set {
                this.predicateField = value;
            }
        }
        
        [XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(typeof(uint), "50")]
        public uint width {
            get {
                return this.widthField;
            }
            set {
                this.widthField = value;
            }
        }
        
        [XmlAttributeAttribute()]
        public melretro_column_type type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        [XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool show {
            get {
                return this.showField;
            }
            set {
                this.showField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool excludeEmpty {
            get {
                return this.excludeEmptyField;
            }
            set {
                this.excludeEmptyField = value;
            }
        }

        public override string ToString() {
            return string.Format("Column: {0}, width: {1}, type: {2}, show: {3}", this.name, this.width, this.type, this.show);
        }

        public void IncorporateUIPredicatesAndClear() {
            pred_leaf leaf;
            foreach (UIPredicate uipred in this.UIPredicates) {
                leaf = event_sessionsEvent_sessionEvent.createLeafFromUIPred(this, uipred);
                leaf.Item = new pred_leafGlobal();
                if (this.predicate == null) {
                    this.predicate = new unary_expr() { ItemElementName = ItemChoiceType1.leaf, Item = leaf };
                } else {
                    this.predicate = new unary_expr() {
                        ItemElementName = ItemChoiceType1.and,
                        Item = new boolean_expr() {
                            ItemElementName = ItemChoiceType.leaf,
                            Item = leaf,
                            Item1ElementName = event_sessionsEvent_sessionEvent.mapItemChoices(this.predicate),
                            Item1 = this.predicate.Item
                        }
                    };
                }
            }
            this.UIPredicates.Clear();
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig", IsNullable=false)]
    public class event_sessions {
        
        private event_sessionsEvent_session[] event_sessionField;
        
        [System.Xml.Serialization.XmlElementAttribute("event_session")]
        public event_sessionsEvent_session[] event_session {
            get {
                return this.event_sessionField;
            }
            set {
                this.event_sessionField = value;
            }
        }

        public System.IO.Stream ToXmlStream() {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            new XmlSerializer(typeof(event_sessions)).Serialize(stream, this);
            stream.Position = 0;
            return stream;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class event_sessionsEvent_session {
        
        private melretro_grid gridField;
        
        private string templateCategoryField;
        
        private string templateNameField;
        
        private string templateDescriptionField;
        
        private System.Collections.Generic.List<event_sessionsEvent_sessionEvent> eventField;
        
        private event_sessionsEvent_sessionTarget[] targetField;
        
        private string nameField;
        
        private int maxMemoryField = 4;
        
        private retentionModes eventRetentionModeField = retentionModes.allowSingleEventLoss;
        
        private uint dispatchLatencyField = 30;
        
        private uint maxEventSizeField = 0;
        
        private partitionModes memoryPartitionModeField = partitionModes.none;
        
        private bool trackCausalityField = false;
        
        public melretro_grid grid {
            get {
                return this.gridField;
            }
            set {
                this.gridField = value;
            }
        }
        
        public string templateCategory {
            get {
                return this.templateCategoryField;
            }
            set {
                this.templateCategoryField = value;
            }
        }
        
        public string templateName {
            get {
                return this.templateNameField;
            }
            set {
                this.templateNameField = value;
            }
        }

        public string templateDescription {
            get {
                return this.templateDescriptionField;
            }
            set {
                this.templateDescriptionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("event")]
        public System.Collections.Generic.List<event_sessionsEvent_sessionEvent> @event {
            get {
                return this.eventField;
            }
            set {
                this.eventField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("target")]
        public event_sessionsEvent_sessionTarget[] target {
            get {
                return this.targetField;
            }
            set {
                this.targetField = value;
            }
        }
        
        [XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(4)]
        public int maxMemory {
            get {
                return this.maxMemoryField;
            }
            set {
                this.maxMemoryField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(retentionModes.allowSingleEventLoss)]
        public retentionModes eventRetentionMode {
            get {
                return this.eventRetentionModeField;
            }
            set {
                this.eventRetentionModeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(typeof(uint), "30")]
        public uint dispatchLatency {
            get {
                return this.dispatchLatencyField;
            }
            set {
                this.dispatchLatencyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(typeof(uint), "0")]
        public uint maxEventSize {
            get {
                return this.maxEventSizeField;
            }
            set {
                this.maxEventSizeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(partitionModes.none)]
        public partitionModes memoryPartitionMode {
            get {
                return this.memoryPartitionModeField;
            }
            set {
                this.memoryPartitionModeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool trackCausality {
            get {
                return this.trackCausalityField;
            }
            set {
                this.trackCausalityField = value;
            }
        }

        public void DropNoShowEventsAndActions() {
            // drop no show events
            this.@event = this.@event.FindAll((event_sessionsEvent_sessionEvent evt) => { return evt.ShowCount > 0; });

            foreach (event_sessionsEvent_sessionEvent evt in this.@event) {
                evt.DropNoShowAction();
            }

            foreach (melretro_gridcolumnsColumn col in this.grid.headerRow.FindAll((melretro_gridcolumnsColumn cl) => { return cl.excludeEmpty == true; })) {
                this.@event = this.@event.FindAll((event_sessionsEvent_sessionEvent evt) => { return evt.IsColumnToBeShown(col.name); });
            }
        }

        private System.Collections.Generic.Dictionary<string, melretro_gridcolumnsColumn> _columnMap;
        [XmlIgnoreAttribute()]
        public System.Collections.Generic.Dictionary<string, melretro_gridcolumnsColumn> Columns {
            get {
                if (this._columnMap == null) {
                    this._columnMap = new System.Collections.Generic.Dictionary<string, melretro_gridcolumnsColumn>();
                    this.grid.headerRow.ForEach((melretro_gridcolumnsColumn column) => { this._columnMap.Add(column.name, column); });
                }
                return this._columnMap;
            }
        }

        public override string ToString() {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            foreach (melretro_gridcolumnsColumn column in grid.headerRow) {
                sb.AppendLine(column.ToString());
            }

            foreach (event_sessionsEvent_sessionEvent evt in @event) {
                sb.Append(evt);
            }

            return sb.ToString();
        }

        public void IncorporateUIPredicates() {
            foreach (event_sessionsEvent_sessionEvent evt in @event) {
                evt.IncorporateUIPredicates(this.grid.headerRow);
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class event_sessionsEvent_sessionEvent {
        
        private System.Collections.Generic.List<event_sessionsEvent_sessionEventAction> actionField;
        
        private System.Collections.Generic.List<event_sessionsEvent_sessionEventField> fieldField;
        
        private System.Collections.Generic.List<event_sessionsEvent_sessionEventInfer> inferField;
        
        private parameter[] parameterField;
        
        private unary_expr predicateField;
        
        private string docField;
        
        private string moduleField;
        
        private string packageField;
        
        private string nameField;
        
        [XmlIgnoreAttribute()]
        public int ShowCount = 0;
        
        [System.Xml.Serialization.XmlElementAttribute("action")]
        public System.Collections.Generic.List<event_sessionsEvent_sessionEventAction> action {
            get {
                return this.actionField;
            }
            set {
                this.actionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("field")]
        public System.Collections.Generic.List<event_sessionsEvent_sessionEventField> field {
            get {
                return this.fieldField;
            }
            set {
                this.fieldField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("infer")]
        public System.Collections.Generic.List<event_sessionsEvent_sessionEventInfer> infer {
            get {
                return this.inferField;
            }
            set {
                this.inferField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("parameter")]
        public parameter[] parameter {
            get {
                return this.parameterField;
            }
            set {
                this.parameterField = value;
            }
        }
        
        public unary_expr predicate {
            get {
                return this.predicateField;
            }
            set {
                this.predicateField = value;
            }
        }
        
        public string doc {
            get {
                return this.docField;
            }
            set {
                this.docField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string module {
            get {
                return this.moduleField;
            }
            set {
                this.moduleField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string package {
            get {
                return this.packageField;
            }
            set {
                this.packageField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }

        public void DropNoShowAction() {
            action = action.FindAll((event_sessionsEvent_sessionEventAction act) => { return act.show.Equals(true); });
        }

        public static Item1ChoiceType mapItemChoices(unary_expr exp) {
            switch (exp.ItemElementName) {
                case ItemChoiceType1.and:
                    return Item1ChoiceType.and;
                case ItemChoiceType1.or:
                    return Item1ChoiceType.or;
                case ItemChoiceType1.not:
                    return Item1ChoiceType.not;
                case ItemChoiceType1.leaf:
                    return Item1ChoiceType.leaf;
                default:
                    throw new System.ArgumentException();
            }
        }

        private static System.Collections.Generic.Dictionary<string, string> operatorMap = new System.Collections.Generic.Dictionary<string, string>{
                {"=", "package0.equal_uint64"},
                {"!=", "package0.not_equal_uint64"},
                {">=",  "package0.greater_than_equal_uint64"},
                {"<=", "package0.less_than_equal_uint64"},
                {">","p0.>datetime"},
                {"<","p0.<datetime"},
                { "like", "sqlserver.like_i_sql_unicode_string"},
                { "not like", "sqlserver.like_i_sql_unicode_string"}
            };

        public static pred_leaf createLeafFromUIPred(melretro_gridcolumnsColumn col, UIPredicate uipred) {
            string package = "", name = "";
            string _op = operatorMap[uipred.Operator];
            string[] parts = _op.Split('.');
            package = parts[0];
            name = parts[1];

            pred_leaf leaf = new pred_leaf() { comparator = new pred_leafComparator() { name = name, package = package }, value = uipred.Value };
            return leaf;
        }

        public void IncorporateUIPredicates(System.Collections.Generic.List<melretro_gridcolumnsColumn> columns) {

            foreach (melretro_gridcolumnsColumn col in columns) {
                if (col.name != "Name") {
                    if (col.type == melretro_column_type.datetime) {
                        col.IncorporateUIPredicatesAndClear();
                        continue;
                    }
                    foreach (UIPredicate uipred in col.UIPredicates) {
                        unary_expr notOperand = null;
                        pred_leaf leaf = createLeafFromUIPred(col, uipred);

                        // if operator "not like"
                        if (uipred.Operator == "not like") {
                            notOperand = new unary_expr() { ItemElementName = ItemChoiceType1.leaf, Item = leaf };
                        }

                        event_sessionsEvent_sessionEventAction act = this.action.Find((x => x.display == col.name)); // search for a global attribute
                        event_sessionsEvent_sessionEventField fld = this.field.Find((x => x.display == col.name)); // search for an event attribute
                        if (act != null) {
                            leaf.Item = new pred_leafGlobal() { name = act.name, package = "sqlserver" };
                        } else if (fld != null) {
                            leaf.Item = new pred_leafEvent() { name = this.name, field = fld.name, package = "sqlserver" };
                        } else {
                            continue;
                        }

                        // The first filter of an event without a predicate becomes its whole predicate.
                        if (this.predicate == null) {
                            this.predicate = notOperand != null ? new unary_expr() { ItemElementName = ItemChoiceType1.not, Item = notOperand } : new unary_expr() { ItemElementName = ItemChoiceType1.leaf, Item = leaf };
                            continue;
                        }

                        unary_expr andPredicate = new unary_expr();
                        andPredicate.ItemElementName = ItemChoiceType1.and;
                        boolean_expr be = new boolean_expr();
                        be.ItemElementName = (notOperand == null ? ItemChoiceType.leaf : ItemChoiceType.not); // for "not like" the leaf is negated
                        be.Item = notOperand != null ? (object)notOperand : (object)leaf;
                        be.Item1ElementName = event_sessionsEvent_sessionEvent.mapItemChoices(this.predicate);
                        be.Item1 = this.predicate.Item;

                        andPredicate.Item = be;
                        this.predicate = andPredicate;
                    }
                }
            }
        }

        public override string ToString() {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendLine(string.Format("Event: {0}", this.name));

            if (this.field != null) {
                foreach (event_sessionsEvent_sessionEventField field in this.field) {
                    sb.AppendLine(string.Format("\tField: {0}, UI column: {1}, show: {2}", field.name, field.display, field.show));
                }
            }

            if (this.action != null) {
                foreach (event_sessionsEvent_sessionEventAction action in this.action) {
                    sb.AppendLine(string.Format("\tAction: {0}, UI column: {1}, show: {2}", action.name, action.display, action.show));
                }
            }
            if (this.infer != null) {
                this.infer.ForEach((infer) => { sb.AppendLine(string.Format("\tInfer: {0}, UI column: {1}, show: {2}", infer.name, infer.display, infer.show)); });
            }

            sb.AppendLine(string.Format("\tPredicate: {0}", this.predicate));

            return sb.ToString();
        }

        public bool IsColumnAvailable(string column) {
            if (column == "Name") {
                return true;
            }
            if (this.action.Any((action) => { return action.display.Equals(column); })) {
                return true;
            }
            if (this.field.Any((field) => { return field.display.Equals(column); })) {
                return true;
            }
            if (this.infer.Any((infer) => { return infer.display.Equals(column); })) {
                return true;
            }

            return false;
        }

        public bool IsColumnToBeShown(string column) {
            if (column=="Name") { return true; }
            if (this.action.Any((action) => { return action.display.Equals(column) && action.show; })) {
                return true;
            }
            if (this.field.Any((field) => { return field.display.Equals(column) && field.show; })) {
                return true;
            }
            if (this.infer.Any((infer) => { return infer.display.Equals(column) && infer.show; })) {
                return true;
            }

            return false;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class event_sessionsEvent_sessionEventAction {
        
        private string moduleField;
        
        private string packageField;
        
        private string nameField;
        
        private string displayField;
        
        private bool showField = true;

        [XmlAttributeAttribute()]
        public string module {
            get {
                return this.moduleField;
            }
            set {
                this.moduleField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string package {
            get {
                return this.packageField;
            }
            set {
                this.packageField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string display {
            get {
                return this.displayField;
            }
            set {
                this.displayField = value;
            }
        }
        
        [XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool show {
            get {
                return this.showField;
            }
            set {
                this.showField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class pred_leaf {
        
        private pred_leafComparator comparatorField;
        
        private object itemField;
        
        private string valueField;
        
        public pred_leafComparator comparator {
            get {
                return this.comparatorField;
            }
            set {
                this.comparatorField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("event", typeof(pred_leafEvent))]
        [System.Xml.Serialization.XmlElementAttribute("global", typeof(pred_leafGlobal))]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
        
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }

        public override string ToString() {
            return string.Format("{0}({1}, {2})", this.comparator, this.Item, this.value);
        }

        public bool eval(System.DateTimeOffset val) {
            System.DateTimeOffset limit = System.DateTimeOffset.Parse(this.value);
            switch (this.comparator.name) {
                case ">datetime":
                    return val > limit;
                case "<datetime":
                    return val < limit;
                default:
                    return true;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class pred_leafComparator {
        
        private string packageField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string package {
            get {
                return this.packageField;
            }
            set {
                this.packageField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }

        public override string ToString() {
            return string.Format("[{0}].[{1}]", this.package, this.name);
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class pred_leafEvent {
        
        private string packageField;
        
        private string nameField;
        
        private string fieldField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string package {
            get {
                return this.packageField;
            }
            set {
                this.packageField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string field {
            get {
                return this.fieldField;
            }
            set {
                this.fieldField = value;
            }
        }

        public override string ToString() {
            return string.Format("[{0}]", this.field);
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema=false, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    public enum ItemChoiceType {
        
        /// <remarks/>
        and,
        
        /// <remarks/>
        leaf,
        
        /// <remarks/>
        not,
        
        /// <remarks/>
        or,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema=false, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    public enum Item1ChoiceType {
        
        /// <remarks/>
        and,
        
        /// <remarks/>
        leaf,
        
        /// <remarks/>
        not,
        
        /// <remarks/>
        or,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema=false, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    public enum ItemChoiceType1 {
        
        /// <remarks/>
        and,
        
        /// <remarks/>
        leaf,
        
        /// <remarks/>
        not,
        
        /// <remarks/>
        or,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    public enum melretro_column_type {
        
        /// <remarks/>
        @string,
        
        /// <remarks/>
        @uint,
        
        /// <remarks/>
        @long,
        
        /// <remarks/>
        datetime,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    public enum melretro_infer_type {
        
        /// <remarks/>
        PropertyTimeStamp,
        
        /// <remarks/>
        PropertyTimeStampMinusDuration,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    public enum retentionModes {
        
        /// <remarks/>
        allowSingleEventLoss,
        
        /// <remarks/>
        allowMultipleEventLoss,
        
        /// <remarks/>
        noEventLoss,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    public enum partitionModes {
        
        /// <remarks/>
        none,
        
        /// <remarks/>
        perNode,
        
        /// <remarks/>
        perCpu,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class parameter {
        
        private string nameField;
        
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class event_sessionsEvent_sessionTarget {
        
        private parameter[] parameterField;
        
        private string packageField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlElementAttribute("parameter")]
        public parameter[] parameter {
            get {
                return this.parameterField;
            }
            set {
                this.parameterField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string package {
            get {
                return this.packageField;
            }
            set {
                this.packageField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class event_sessionsEvent_sessionEventField {
        
        private string nameField;
        
        private string displayField;
        
        private bool showField = true;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string display {
            get {
                return this.displayField;
            }
            set {
                this.displayField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool show {
            get {
                return this.showField;
            }
            set {
                this.showField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class event_sessionsEvent_sessionEventInfer {
        
        private melretro_infer_type nameField;
        
        private string displayField;
        
        private bool showField = true;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public melretro_infer_type name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string display {
            get {
                return this.displayField;
            }
            set {
                this.displayField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool show {
            get {
                return this.showField;
            }
            set {
                this.showField = value;
            }
        }
    }

    public class UIPredicate {

        public string Operator;

        public string Value;

        public override string ToString() {
            return string.Format("{0} {1}", this.Operator, this.Value);
        }
    }
}
