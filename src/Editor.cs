/*
 * An ASP.NET server control that renders a hidden input holding the HTML-encoded Text, plus an
 * iframe that loads editor.html under BasePath with the client id, size and read-only flag in the
 * query string. On postback the framework passes the hidden input's value, posted under UniqueID,
 * to LoadPostData. LoadPostData updates Text and signals a change, so RaisePostDataChangedEvent
 * then fires ValueChanged. All settings are kept in ViewState so they survive postbacks, and each
 * getter supplies its own default when nothing is stored.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Drasanix.Editor {
    [ToolboxData("<{0}:Editor runat=server></{0}:Editor>")]
    [DefaultProperty("Text")]
    public class Editor : WebControl, INamingContainer, IPostBackDataHandler {
        /// <summary>
        /// Static key into the control's shared Events list, so handler storage is used only by
        /// instances that subscribe.
        /// </summary>
        private static readonly object ValueChangedEvent = new object();
        public event EventHandler ValueChanged {
            add {
                Events.AddHandler(ValueChangedEvent, value);
            }
            remove {
                Events.RemoveHandler(ValueChangedEvent, value);
            }
        }

        protected virtual void OnValueChanged(EventArgs e) {
            if (Events != null) {
                EventHandler handler = (EventHandler)Events[ValueChangedEvent];
                if (handler != null) {
                    handler(this, e);
                }
            }
        }

        protected override void Render(HtmlTextWriter writer) {
            // An empty paragraph is replaced by one with an explicit 13px font size before it is
            // encoded into the hidden input.
            if (Text == "<p>&nbsp;</p>") {
                Text = "<p style=\"font-size:13px\">&nbsp;</p>";
            }
            writer.Write("<input type=\"hidden\" id=\"{0}\" name=\"{1}\" value=\"{2}\" />", ClientID, UniqueID, HttpUtility.HtmlEncode(Text));
            // When Height is zero pixels the iframe style uses 120px, but the height query value
            // still carries the zero.
            writer.Write("<iframe id=\"iframe{0}\" src=\"" + BasePath + "editor.html?id={0}&width={1}&height={2}&ro={3}\" frameborder=\"0\" style=\"width:{1};height:{4};overflow:hidden;\"></iframe>"
                                , ClientID
                                , Width
                                , Height
                                , ReadOnly ? 1 : 0
                                , Height == Unit.Pixel(0) ? Unit.Pixel(120) : Height
                                );
        }
        [Category("Custom Parameters"),
        Bindable(true), Browsable(true),
        Description("编辑器文件包路径"),
        DefaultValue("AppSettings['Drasanix:Editor.BasePath']")]
        public string BasePath {
            get {
                object obj = ViewState["BasePath"];
                if (obj == null) {
                    // Fallback order is ViewState, then the application setting, then /editor/.
                    obj = System.Configuration.ConfigurationManager.AppSettings["Drasanix:Editor.BasePath"];
                }
                return (obj == null) ? "/editor/" : (string)obj;
            }
            set {
                ViewState["BasePath"] = value;
            }
        }
        [Category("Custom Parameters"),
        Bindable(true), Browsable(true),
        Description("编辑器高度"),
        DefaultValue("268px")]
        public Unit Height {
            get {
                object obj = ViewState["Height"];
                // The default is 268 pixels; Render substitutes a height only when the value is an
                // explicit zero.
                return (obj == null) ? Unit.Pixel(268) : (Unit)obj;
            }
            set {
                ViewState["Height"] = value;
            }
        }
        [Category("Custom Parameters"),
        Bindable(true), Browsable(true),
        Description("是否只读"),
        DefaultValue(false)]
        public bool ReadOnly {
            get {
                object obj = ViewState["RO"];
                if (obj == null) {
                    obj = false;
                }
                return (bool)obj;
            }
            set {
                ViewState["RO"] = value;
            }
        }
        [Category("Appearance"),
        DefaultValue(""),
        Localizable(true),
        Bindable(true)]
        public string Text {
            get {
                object obj = ViewState["Text"];
                return (obj == null) ? "" : (string)obj;
            }
            set {
                ViewState["Text"] = value;
            }
        }
        [Category("Custom Parameters"),
        Bindable(true), Browsable(true),
        Description("编辑器宽度"),
        DefaultValue("408px")]
        public Unit Width {
            get {
                object obj = ViewState["Width"];
                return (obj == null) ? new Unit("100%") : (Unit)obj;
            }
            set {
                ViewState["Width"] = value;
            }
        }
        #region IPostBackDataHandler 成员

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection) {
            // A missing key gives null, which differs from Text's empty default and so counts as a
            // change. Returning true is what makes the framework call RaisePostDataChangedEvent
            // later.
            if (postCollection[postDataKey] != Text) {
                Text = postCollection[postDataKey];
                return true;
            } else return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent() {
            OnValueChanged(EventArgs.Empty);
        }

        #endregion
    }
}
