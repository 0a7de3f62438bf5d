/*
 * Mirrors the password bank's folders and registrations as a tree of items and writes that tree
 * out as XML. Building the item of a folder recursively builds the items below it. Folder items
 * carry the library's RegistrationFolder and registration items carry its Registration, so pages
 * can get from a tree item back to the library object. The registration icons are cached in static
 * fields that every tree shares, and the PbClr interface is a static field as well.
 */
using System;
using System.Collections;
using System.Windows.Media.Imaging;
using System.Xml;
using PasswordBankClr;

namespace PasswordBankAsm
{
    /// <summary>
    /// A folder or a registration of the password bank, as an item of the page's tree.
    /// </summary>
    public class PbStuff: ControlCenter.Stuff
    {
        /* interface to the PasswordBank, set by the page */
        public static PbClr _pbclr;

        /* the library's folder, for a folder item */
        public RegistrationFolder _folder;
        /* the library's registration, for a registration item */
        public Registration _registration;

        /// <summary>
        /// Builds a container item for the folder and, recursively, one item for each of its
        /// subfolders and registrations. Building the root folder's item therefore mirrors the
        /// whole folder tree.
        /// </summary>
        public PbStuff(RegistrationFolder folder): base(true)
        {
            _folder = folder;
            Name = folder.mName;
            // Subfolders come first, then registrations: the page's moves and new folders count
            // on this order.
            foreach (RegistrationFolder subfolder in folder.mSubfolders)
            {
                MoreStuff.Add(new PbStuff(subfolder));
            }
            foreach (Registration registration in folder.mRegistrations)
            {
                MoreStuff.Add(new PbStuff(registration));
            }
        }
        /// <summary>
        /// Registration items are leaves with _folder left null. Only the folder constructor
        /// creates them, because this constructor is private.
        /// </summary>
        private PbStuff(Registration registration): base(false)
        {
            _registration = registration;
            Name = registration.mName;
        }

        /* the skin's registration images, loaded once for every tree built; typed object, so that
         * PbStuff loads without WPF */
        static object _webRegIcon;
        static object _dlgRegIcon;

        /* the image the tree shows beside the name */
        public object IconSource
        {
            get
            {
                // Every folder item shows the shared stock folder icon. Any registration that is
                // not a WebRegistration falls through to the dialog icon.
                if (IsContainer)
                {
                    return VistaBridge.UI.StockIcons.Folder;
                }
                if (_registration is WebRegistration)
                {
                    // The ?? assignment creates each BitmapImage only on the first request and
                    // reuses it afterwards, so the skin path is read once per icon.
                    return _webRegIcon ?? (_webRegIcon = new BitmapImage(new Uri(ControlCenter.Skin.GetSkinPath() + "/Web.ico")));
                }
                return _dlgRegIcon ?? (_dlgRegIcon = new BitmapImage(new Uri(ControlCenter.Skin.GetSkinPath() + "/Dialog.ico")));
            }
        }

        /* this item and all below it in the order the tree shows them, but nothing below stuff,
         * since an item never moves into its own subtree */
        public ArrayList GetLinearizedTree(PbStuff stuff)
        {
            // The list is in preorder: each item comes before its children, and each child's
            // subtree is added whole in MoreStuff order. For example, take a root holding folder
            // A, which holds registration r, followed by registration s. With stuff = A the result
            // is root, A, s, and r is left out. If stuff is not in the tree, every item is listed.
            ArrayList linStuffs = new ArrayList();
            linStuffs.Add(this);
            // The comparison is by reference. stuff itself stays in the list and only its children
            // are skipped.
            if (this != stuff)
            {
                foreach (PbStuff child in MoreStuff)
                {
                    linStuffs.AddRange(child.GetLinearizedTree(stuff));
                }
            }
            return linStuffs;
        }

        /// <summary>
        /// Only this item's folder reference changes. Child items keep the library objects they
        /// were built with, and Name is not updated.
        /// </summary>
        public void RefreshPbClr(RegistrationFolder folder)
        {
            _folder = folder;
        }

        /* append this item below parent as the XML that the page's XmlImportFolder reads back */
        public void XmlExport(XmlDocument doc, XmlNode parent)
        {
            XmlElement element;
            // A folder becomes a Folder element holding only its name, with its children nested
            // inside it in MoreStuff order. The early return keeps the registration attributes off
            // folders.
            if (IsContainer)
            {
                element = AppendElement(doc, parent, "Folder");
                element.SetAttribute("Name", Name);
                foreach (PbStuff child in MoreStuff)
                {
                    child.XmlExport(doc, element);
                }
                return;
            }

            element = AppendElement(doc, parent, "Registration");
            WebRegistration webRegistration = _registration as WebRegistration;
            DlgRegistration dlgRegistration = _registration as DlgRegistration;
            // the class names that XmlImportRegistration accepts
            element.SetAttribute("Class", webRegistration != null ? "CID_PwdBank::WebRegistration" : "CID_PwdBank::DlgRegistration");
            element.SetAttribute("Name", Name);
            // Booleans and numbers are written with ToString, so a flag comes out as "True" or
            // "False". mIsVisible is stored under the attribute name IsInBiomenu.
            element.SetAttribute("AutoSubmit", _registration.mAutoSubmit.ToString());
            element.SetAttribute("IsLaunchable", _registration.mIsLaunchable.ToString());
            element.SetAttribute("IsInBiomenu", _registration.mIsVisible.ToString());
            element.SetAttribute("Flags", _registration.mFlags.ToString());
            element.SetAttribute("SubmitElementId", _registration.mSubmitElementId);
            element.SetAttribute("SubmitX", _registration.mSubmitX.ToString());
            element.SetAttribute("SubmitY", _registration.mSubmitY.ToString());

            XmlElement data;
            if (webRegistration != null)
            {
                data = AppendElement(doc, element, "WebRegistrationData");
                data.SetAttribute("FormName", webRegistration.mFormName);
                data.SetAttribute("FrameURL", webRegistration.mFrameUrl);
                data.SetAttribute("FrameSetURL", webRegistration.mFrameSetUrl);
                data.SetAttribute("FrameNumber", webRegistration.mFrameNumber.ToString());
                data.SetAttribute("FrameUsage", webRegistration.mUrl.ToString());
                data.SetAttribute("Browser", webRegistration.mBrowser);
            }
            else
            {
                data = AppendElement(doc, element, "DialogRegistrationData");
                data.SetAttribute("Caption", dlgRegistration.mCaption);
                data.SetAttribute("Style", dlgRegistration.mStyle.ToString());
                data.SetAttribute("StyleEx", dlgRegistration.mExStyle.ToString());
                data.SetAttribute("Width", dlgRegistration.mWidth.ToString());
                data.SetAttribute("Height", dlgRegistration.mHeight.ToString());
            }

            // The Fields element is written even when the registration has no fields. It holds one
            // Field element per field, in mFields order.
            XmlElement fields = AppendElement(doc, element, "Fields");
            foreach (RegistrationField field in _registration.mFields)
            {
                XmlElement fieldElement = AppendElement(doc, fields, "Field");
                fieldElement.SetAttribute("Name", field.mFieldName);
                fieldElement.SetAttribute("Text", field.mFieldText);
                fieldElement.SetAttribute("Checked", field.mChecked.ToString());
                fieldElement.SetAttribute("FieldType", field.mFieldType.ToString());
                // the import reads the custom field id as a number
                fieldElement.SetAttribute("CustomFieldId", ((int) field.mCustomFieldId).ToString());
                fieldElement.SetAttribute("FillType", field.mFillType.ToString());

                WebField webField = field as WebField;
                DlgField dlgField = field as DlgField;
                // What a field writes beyond the common attributes depends on its class. A web
                // field adds WebFieldData with its options, a dialog field adds DialogFieldData
                // with its rectangle and selected indexes, and any other field adds nothing.
                if (webField != null)
                {
                    XmlElement options = AppendElement(doc, AppendElement(doc, fieldElement, "WebFieldData"), "Options");
                    foreach (WebOptionElement option in webField.mOptions)
                    {
                        XmlElement optionElement = AppendElement(doc, options, "Option");
                        optionElement.SetAttribute("Name", option.mName);
                        optionElement.SetAttribute("Text", option.mText);
                        optionElement.SetAttribute("IsSelected", option.mSelected.ToString());
                    }
                }
                else if (dlgField != null)
                {
                    XmlElement dlgData = AppendElement(doc, fieldElement, "DialogFieldData");
                    dlgData.SetAttribute("DlgCode", dlgField.mDlgCode.ToString());
                    XmlElement rect = AppendElement(doc, dlgData, "Rect");
                    rect.SetAttribute("Left", dlgField.mRect.Left.ToString());
                    rect.SetAttribute("Top", dlgField.mRect.Top.ToString());
                    rect.SetAttribute("Width", dlgField.mRect.Width.ToString());
                    rect.SetAttribute("Height", dlgField.mRect.Height.ToString());
                    XmlElement selectedItems = AppendElement(doc, dlgData, "SelectedItems");
                    foreach (uint index in dlgField.mSelectedItems)
                    {
                        // Each selected index becomes one Item element, in the order of
                        // mSelectedItems.
                        AppendElement(doc, selectedItems, "Item").SetAttribute("Index", index.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Creates the element in doc and appends it as the last child of parent. Elements
        /// therefore appear in the order they are written, and the new element is returned so the
        /// caller can set its attributes.
        /// </summary>
        private static XmlElement AppendElement(XmlDocument doc, XmlNode parent, string name)
        {
            XmlElement element = doc.CreateElement(name);
            parent.AppendChild(element);
            return element;
        }
    }
}
