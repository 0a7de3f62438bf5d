/* WPF does not run under Mono, so the page itself cannot be loaded here: these tests run the
 * page's tree item, PbStuff, on the library's data types. */
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Xml;
using PasswordBankAsm;
using PasswordBankClr;
using Xunit;

public class PbStuffTests
{
    /// <summary>
    /// Gives each folder a new guid string. Its two lists are new ArrayLists filled from the
    /// arrays, so no two folders share a list. Subfolders come as a plain array because the params
    /// slot is taken by the registrations.
    /// </summary>
    static RegistrationFolder Folder(string name, RegistrationFolder[] subfolders, params Registration[] registrations)
    {
        RegistrationFolder folder = new RegistrationFolder();
        folder.mName = name;
        folder.mGuid = Guid.NewGuid().ToString();
        folder.mSubfolders = new ArrayList(subfolders);
        folder.mRegistrations = new ArrayList(registrations);
        return folder;
    }
    /// <summary>
    /// Only the name and fields are set, and every other member keeps its default. A test that
    /// needs more casts the result back to WebRegistration and sets the rest, as the export test
    /// does.
    /// </summary>
    static Registration Web(string name, params RegistrationField[] fields)
    {
        WebRegistration registration = new WebRegistration();
        registration.mName = name;
        registration.mFields = new ArrayList(fields);
        return registration;
    }
    /// <summary>
    /// Passed wherever a folder has no subfolders; the ArrayList constructor copies from it, so
    /// adding to one folder's list never touches another's.
    /// </summary>
    static RegistrationFolder[] None = new RegistrationFolder[0];

    [Fact]
    public void FolderBecomesTreeWithSubfoldersFirstEachWithItsParent()
    {
        Registration inRoot = Web("r1");
        Registration inF1 = Web("r2");
        RegistrationFolder f1 = Folder("F1", None, inF1);
        RegistrationFolder root = Folder("root", new[] { f1, Folder("F2", None) }, inRoot);

        PbStuff stuff = new PbStuff(root);

        Assert.Equal(new[] { "F1", "F2", "r1" }, stuff.MoreStuff.Select(s => s.Name));
        Assert.Equal(new[] { true, true, false }, stuff.MoreStuff.Select(s => s.IsContainer));
        Assert.All(stuff.MoreStuff, s => Assert.Same(stuff, s.Parent));
        Assert.Null(stuff.Parent);
        PbStuff f1Stuff = (PbStuff) stuff.MoreStuff[0];
        Assert.Same(f1, f1Stuff._folder);
        Assert.Same(inRoot, ((PbStuff) stuff.MoreStuff[2])._registration);
        Assert.Same(inF1, ((PbStuff) f1Stuff.MoreStuff.Single())._registration);
        Assert.Same(f1Stuff, f1Stuff.MoreStuff.Single().Parent);
    }

    [Fact]
    public void LinearizedTreeFollowsDisplayOrderAndLeavesOutTheMovedSubtree()
    {
        // Builds the same shape as the first test, but F2 now holds r3, so both folders have a
        // registration to drop.
        RegistrationFolder root = Folder("root", new[] { Folder("F1", None, Web("r2")), Folder("F2", None, Web("r3")) }, Web("r1"));
        PbStuff stuff = new PbStuff(root);
        PbStuff r1 = (PbStuff) stuff.MoreStuff[2];
        PbStuff f1 = (PbStuff) stuff.MoreStuff[0];

        // The walk is depth-first with each item before its children: root, F1, r2, F2, r3, r1.
        // Passing the leaf r1 drops nothing, while passing F1 keeps F1 itself but leaves out r2.
        // So only the descendants of the given item are removed.
        Assert.Equal(new[] { "root", "F1", "r2", "F2", "r3", "r1" }, stuff.GetLinearizedTree(r1).Cast<PbStuff>().Select(s => s.Name));
        Assert.Equal(new[] { "root", "F1", "F2", "r3", "r1" }, stuff.GetLinearizedTree(f1).Cast<PbStuff>().Select(s => s.Name));
    }

    /* every element and attribute that the page's XmlImportFolder and XmlImportRegistration read */
    [Fact]
    public void XmlExportWritesWhatTheXmlImportReadsBack()
    {
        // Every member gets a value other than its default. This means a member the export
        // skipped, or wrote from the wrong field, fails its assertion below.
        WebOptionElement option = new WebOptionElement { mName = "o", mText = "Option", mSelected = true };
        WebField webField = new WebField { mFieldName = "user", mFieldText = "me", mChecked = CheckBoxState.Checked, mFieldType = FieldType.Select,
            mCustomFieldId = CustomFieldType.UserName, mFillType = FillType.DoNotFill, mOptions = new ArrayList { option } };
        WebRegistration web = (WebRegistration) Web("site", webField);
        web.mFormName = "login";
        web.mFrameUrl = "http://frame";
        web.mFrameSetUrl = "http://frameset";
        web.mFrameNumber = 2;
        web.mUrl = FrameUsage.FrameSetUrl;
        web.mBrowser = "browser";
        web.mAutoSubmit = AutoSubmitType.Submit;
        web.mIsLaunchable = true;
        web.mIsVisible = true;
        web.mFlags = 7;
        web.mSubmitElementId = "go";
        web.mSubmitX = 3;
        web.mSubmitY = 4;
        DlgField dlgField = new DlgField { mFieldName = "pwd", mFieldText = "secret", mFieldType = FieldType.Password, mDlgCode = 9,
            mRect = new Rectangle(-1, 2, 30, 40), mSelectedItems = new ArrayList { 5u, 6u } };
        DlgRegistration dlg = new DlgRegistration { mName = "dialog", mCaption = "Log on", mStyle = 10, mExStyle = 11, mWidth = 12, mHeight = 13,
            mSubmitElementId = "", mFields = new ArrayList { dlgField } };
        // The empty subfolder checks that a folder with no contents is still written. It is also
        // the first child, ahead of both registrations.
        RegistrationFolder folder = Folder("Sites", new[] { Folder("Empty", None) }, web, dlg);

        XmlDocument doc = new XmlDocument();
        doc.LoadXml("<PasswordBankRegistrations></PasswordBankRegistrations>");
        // The export appends under the node it is given, so the folder is looked for as the first
        // child of the document element.
        new PbStuff(folder).XmlExport(doc, doc.DocumentElement);

        XmlNode folderNode = doc.DocumentElement.ChildNodes[0];
        Assert.Equal("Folder", folderNode.Name);
        Assert.Equal("Sites", Attribute(folderNode, "Name"));
        Assert.Equal(new[] { "Folder", "Registration", "Registration" }, folderNode.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
        Assert.Equal("Empty", Attribute(folderNode.ChildNodes[0], "Name"));

        XmlNode webNode = folderNode.ChildNodes[1];
        Assert.Equal("CID_PwdBank::WebRegistration", Attribute(webNode, "Class"));
        Assert.Equal("site", Attribute(webNode, "Name"));
        // Enum.Parse accepts either a member name or its number, so these checks do not fix which
        // form the export writes.
        Assert.Equal(AutoSubmitType.Submit, Enum.Parse(typeof(AutoSubmitType), Attribute(webNode, "AutoSubmit")));
        Assert.True(bool.Parse(Attribute(webNode, "IsLaunchable")));
        // mIsVisible is expected under the attribute name IsInBiomenu, not under a name of its
        // own.
        Assert.True(bool.Parse(Attribute(webNode, "IsInBiomenu")));
        Assert.Equal(7u, uint.Parse(Attribute(webNode, "Flags")));
        Assert.Equal("go", Attribute(webNode, "SubmitElementId"));
        Assert.Equal(3u, uint.Parse(Attribute(webNode, "SubmitX")));
        Assert.Equal(4u, uint.Parse(Attribute(webNode, "SubmitY")));
        XmlNode webData = webNode["WebRegistrationData"];
        Assert.Equal("login", Attribute(webData, "FormName"));
        Assert.Equal("http://frame", Attribute(webData, "FrameURL"));
        Assert.Equal("http://frameset", Attribute(webData, "FrameSetURL"));
        Assert.Equal(2u, uint.Parse(Attribute(webData, "FrameNumber")));
        Assert.Equal(FrameUsage.FrameSetUrl, Enum.Parse(typeof(FrameUsage), Attribute(webData, "FrameUsage")));
        Assert.Equal("browser", Attribute(webData, "Browser"));
        XmlNode webFieldNode = webNode["Fields"].ChildNodes.Cast<XmlNode>().Single();
        Assert.Equal("user", Attribute(webFieldNode, "Name"));
        Assert.Equal("me", Attribute(webFieldNode, "Text"));
        Assert.Equal(CheckBoxState.Checked, Enum.Parse(typeof(CheckBoxState), Attribute(webFieldNode, "Checked")));
        Assert.Equal(FieldType.Select, Enum.Parse(typeof(FieldType), Attribute(webFieldNode, "FieldType")));
        // Unlike the other enums, CustomFieldId is parsed as a uint, so it must be written as a
        // number. UserName, the second member of CustomFieldType, gives 1, and None gives 0 at the
        // dialog field.
        Assert.Equal(1u, uint.Parse(Attribute(webFieldNode, "CustomFieldId")));
        Assert.Equal(FillType.DoNotFill, Enum.Parse(typeof(FillType), Attribute(webFieldNode, "FillType")));
        XmlNode optionNode = webFieldNode["WebFieldData"]["Options"].ChildNodes.Cast<XmlNode>().Single();
        Assert.Equal("o", Attribute(optionNode, "Name"));
        Assert.Equal("Option", Attribute(optionNode, "Text"));
        Assert.True(bool.Parse(Attribute(optionNode, "IsSelected")));

        XmlNode dlgNode = folderNode.ChildNodes[2];
        Assert.Equal("CID_PwdBank::DlgRegistration", Attribute(dlgNode, "Class"));
        XmlNode dlgData = dlgNode["DialogRegistrationData"];
        Assert.Equal("Log on", Attribute(dlgData, "Caption"));
        // Style, StyleEx, Width and Height must carry mStyle, mExStyle, mWidth and mHeight in that
        // order, which is 10, 11, 12 and 13.
        Assert.Equal(new uint[] { 10, 11, 12, 13 }, new[] { "Style", "StyleEx", "Width", "Height" }.Select(a => uint.Parse(Attribute(dlgData, a))));
        XmlNode dlgFieldNode = dlgNode["Fields"].ChildNodes.Cast<XmlNode>().Single();
        Assert.Equal(FieldType.Password, Enum.Parse(typeof(FieldType), Attribute(dlgFieldNode, "FieldType")));
        Assert.Equal(0u, uint.Parse(Attribute(dlgFieldNode, "CustomFieldId")));
        XmlNode dlgFieldData = dlgFieldNode["DialogFieldData"];
        Assert.Equal(9u, uint.Parse(Attribute(dlgFieldData, "DlgCode")));
        XmlNode rect = dlgFieldData["Rect"];
        // Left is -1, so the rectangle is read back with int.Parse; a uint parse would throw.
        // Width and Height are 30 and 40, written as sizes, so an export of Right and Bottom (29
        // and 42) would fail.
        Assert.Equal(new Rectangle(-1, 2, 30, 40), new Rectangle(int.Parse(Attribute(rect, "Left")), int.Parse(Attribute(rect, "Top")),
            int.Parse(Attribute(rect, "Width")), int.Parse(Attribute(rect, "Height"))));
        // mSelectedItems holds boxed uints. Each one is expected as its own child element of
        // SelectedItems, with the value in an Index attribute: 5 and then 6.
        Assert.Equal(new uint[] { 5, 6 }, dlgFieldData["SelectedItems"].ChildNodes.Cast<XmlNode>().Select(n => uint.Parse(Attribute(n, "Index"))));
    }

    /* the import reads attributes this way, and a missing one fails it */
    static string Attribute(XmlNode node, string name)
    {
        // A missing node or attribute fails here as an assertion, naming the cause, rather than as
        // a NullReferenceException further down.
        Assert.NotNull(node);
        Assert.NotNull(node.Attributes[name]);
        return node.Attributes[name].Value;
    }
}
