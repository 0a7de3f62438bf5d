/* Replacement for the password-bank library (native code behind a CLR wrapper), which is not here.
 * It keeps each user's registrations as a tree of folders in a store file under the user's
 * application data, with only the members the pages call. */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace PasswordBankClr
{
    public enum RegType { WebRegistration, DlgRegistration }
    /* which of its two URLs a web registration opens at */
    public enum FrameUsage { FrameUrl, FrameSetUrl }
    public enum AutoSubmitType { NoSubmit, Submit }
    public enum CheckBoxState { Unchecked, Checked }
    public enum FieldType { Text, Password, CheckBox, Select }
    public enum CustomFieldType { None, UserName }
    public enum FillType { Fill, DoNotFill }
    public enum ValidationResult { NoChange, EmptyName, AlreadyExists, InvalidChars }

    [Serializable]
    public class RegistrationFolder
    {
        public string mName;
        public string mGuid;
        public ArrayList mSubfolders;
        public ArrayList mRegistrations;
    }

    [Serializable]
    public class Registration
    {
        public string mName;
        public string mGuid;
        public string mClass;
        public RegType mType;
        public AutoSubmitType mAutoSubmit;
        public bool mIsLaunchable;
        public bool mIsVisible;
        public uint mFlags;
        public string mSubmitElementId;
        public uint mSubmitX;
        public uint mSubmitY;
        public ArrayList mFields;
    }

    [Serializable]
    public class WebRegistration : Registration
    {
        public string mFormName;
        public string mFrameUrl;
        public string mFrameSetUrl;
        public uint mFrameNumber;
        public FrameUsage mUrl;
        public string mBrowser;
    }

    [Serializable]
    public class DlgRegistration : Registration
    {
        public string mCaption;
        public uint mStyle;
        public uint mExStyle;
        public uint mWidth;
        public uint mHeight;
    }

    [Serializable]
    public class RegistrationField
    {
        public string mFieldName;
        public string mFieldText;
        public CheckBoxState mChecked;
        public FieldType mFieldType;
        public CustomFieldType mCustomFieldId;
        public FillType mFillType;
    }

    [Serializable]
    public class WebField : RegistrationField
    {
        public ArrayList mOptions;
    }

    [Serializable]
    public class WebOptionElement
    {
        public string mName;
        public string mText;
        public bool mSelected;
    }

    [Serializable]
    public class DlgField : RegistrationField
    {
        public uint mDlgCode;
        public System.Drawing.Rectangle mRect;
        /* indexes of the selected items, as uint */
        public ArrayList mSelectedItems;
    }

    public interface PbClr
    {
        void SetPassport(IntPtr passport);
        RegistrationFolder GetRootFolder();
        void WriteChanges();
        void CancelChanges();
        bool AddSubfolder(string folderGuid, RegistrationFolder subfolder);
        bool AddRegistration(string folderGuid, Registration registration);
        RegistrationFolder CreateSubfolder(string folderGuid, string name);
        bool DeleteSubfolder(string folderGuid, uint index);
        bool DeleteRegistration(string folderGuid, uint index);
        bool RenameSubfolder(string folderGuid, uint index, string name);
        bool UpdateRegistration(string folderGuid, uint index, Registration registration);
        bool MoveSubfolder(string folderGuid, uint from, uint to);
        bool MoveRegistration(string folderGuid, uint from, uint to);
        ValidationResult GetValidSubfolderName(string folderGuid, string oldName, ref string newName);
        ValidationResult GetValidRegistrationName(string folderGuid, string oldName, ref string newName);
        byte[] ExportRegistrations(RegistrationFolder folder, string password, uint flags);
        RegistrationFolder ImportRegistrations(byte[] data, string password);
        void LaunchRegistration(Registration registration, uint flags);
    }

    public class PbClrImpl : PbClr
    {
        const string InvalidNameChars = "\\/:*?\"<>|";

        /* only these types are ever read back, from the store or from an imported file */
        static readonly DataContractSerializer _serializer = new DataContractSerializer(typeof(RegistrationFolder), new Type[]
        {
            typeof(RegistrationFolder), typeof(WebRegistration), typeof(DlgRegistration), typeof(WebField), typeof(DlgField), typeof(WebOptionElement)
        });

        string _storeFile;
        /* the working tree: the page's folder and registration references are into it */
        RegistrationFolder _root;

        public void SetPassport(IntPtr passport)
        {
            // the passport is the handle that QlClr hands out for a user
            QlClr.IdentifiedUser user = passport == IntPtr.Zero ? QlClr.BioFrame.GetBioFrame().CurrentIdentifiedUser : (QlClr.IdentifiedUser) GCHandle.FromIntPtr(passport).Target;
            _storeFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PasswordBank", user.UserIdentity.UserName + ".pbs");
            CancelChanges();
        }
        public RegistrationFolder GetRootFolder()
        {
            return _root;
        }
        public void WriteChanges()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_storeFile));
            File.WriteAllBytes(_storeFile, Serialize(_root));
        }
        public void CancelChanges()
        {
            _root = File.Exists(_storeFile) ? Deserialize(File.ReadAllBytes(_storeFile)) : NewFolder("");
        }

        public bool AddSubfolder(string folderGuid, RegistrationFolder subfolder)
        {
            return Append(Subfolders(folderGuid), subfolder, subfolder.mName);
        }
        public bool AddRegistration(string folderGuid, Registration registration)
        {
            return Append(Registrations(folderGuid), registration, registration.mName);
        }
        public RegistrationFolder CreateSubfolder(string folderGuid, string name)
        {
            RegistrationFolder subfolder = NewFolder(name);
            return AddSubfolder(folderGuid, subfolder) ? subfolder : null;
        }
        public bool DeleteSubfolder(string folderGuid, uint index)
        {
            return RemoveAt(Subfolders(folderGuid), index);
        }
        public bool DeleteRegistration(string folderGuid, uint index)
        {
            return RemoveAt(Registrations(folderGuid), index);
        }
        public bool RenameSubfolder(string folderGuid, uint index, string name)
        {
            ArrayList subfolders = Subfolders(folderGuid);
            if (subfolders == null || index >= subfolders.Count)
                return false;
            ((RegistrationFolder) subfolders[(int) index]).mName = name;
            return true;
        }
        public bool UpdateRegistration(string folderGuid, uint index, Registration registration)
        {
            ArrayList registrations = Registrations(folderGuid);
            if (registrations == null || index >= registrations.Count)
                return false;
            registrations[(int) index] = registration;
            return true;
        }
        public bool MoveSubfolder(string folderGuid, uint from, uint to)
        {
            return Move(Subfolders(folderGuid), from, to);
        }
        public bool MoveRegistration(string folderGuid, uint from, uint to)
        {
            return Move(Registrations(folderGuid), from, to);
        }

        public ValidationResult GetValidSubfolderName(string folderGuid, string oldName, ref string newName)
        {
            return GetValidName(Subfolders(folderGuid), oldName, ref newName, "New folder");
        }
        public ValidationResult GetValidRegistrationName(string folderGuid, string oldName, ref string newName)
        {
            return GetValidName(Registrations(folderGuid), oldName, ref newName, "New registration");
        }

        /* salt, IV, then the folder encrypted with a key derived from the password */
        public byte[] ExportRegistrations(RegistrationFolder folder, string password, uint flags)
        {
            using (Aes aes = Aes.Create())
            using (MemoryStream output = new MemoryStream())
            {
                byte[] salt = new byte[16];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(salt);
                }
                aes.Key = DeriveKey(password, salt);
                output.Write(salt, 0, salt.Length);
                output.Write(aes.IV, 0, aes.IV.Length);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Serialize(folder);
                    byte[] encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    output.Write(encrypted, 0, encrypted.Length);
                }
                return output.ToArray();
            }
        }
        /* a wrong password or damaged bytes throw */
        public RegistrationFolder ImportRegistrations(byte[] data, string password)
        {
            using (Aes aes = Aes.Create())
            {
                byte[] salt = new byte[16];
                byte[] iv = new byte[16];
                Array.Copy(data, 0, salt, 0, salt.Length);
                Array.Copy(data, salt.Length, iv, 0, iv.Length);
                aes.Key = DeriveKey(password, salt);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    int start = salt.Length + iv.Length;
                    return Deserialize(decryptor.TransformFinalBlock(data, start, data.Length - start));
                }
            }
        }

        /* the browser, which fills in the form, is started at the registration's URL */
        public void LaunchRegistration(Registration registration, uint flags)
        {
            WebRegistration webRegistration = registration as WebRegistration;
            if (webRegistration != null)
            {
                Process.Start(webRegistration.mUrl == FrameUsage.FrameSetUrl ? webRegistration.mFrameSetUrl : webRegistration.mFrameUrl);
            }
        }

        static RegistrationFolder NewFolder(string name)
        {
            RegistrationFolder folder = new RegistrationFolder();
            folder.mName = name;
            folder.mGuid = Guid.NewGuid().ToString();
            folder.mSubfolders = new ArrayList();
            folder.mRegistrations = new ArrayList();
            return folder;
        }
        /* folders are named by guid anywhere in the tree */
        static RegistrationFolder FindFolder(RegistrationFolder folder, string guid)
        {
            if (folder.mGuid == guid)
                return folder;
            foreach (RegistrationFolder subfolder in folder.mSubfolders)
            {
                RegistrationFolder found = FindFolder(subfolder, guid);
                if (found != null)
                    return found;
            }
            return null;
        }
        ArrayList Subfolders(string folderGuid)
        {
            RegistrationFolder folder = FindFolder(_root, folderGuid);
            return folder == null ? null : folder.mSubfolders;
        }
        ArrayList Registrations(string folderGuid)
        {
            RegistrationFolder folder = FindFolder(_root, folderGuid);
            return folder == null ? null : folder.mRegistrations;
        }

        static string NameOf(object item)
        {
            RegistrationFolder folder = item as RegistrationFolder;
            return folder != null ? folder.mName : ((Registration) item).mName;
        }
        /* is the name held by another item of the list than the one called oldName, case ignored */
        static bool IsTaken(ArrayList items, string name, string oldName)
        {
            foreach (object item in items)
            {
                string itemName = NameOf(item);
                if (string.Equals(itemName, name, StringComparison.OrdinalIgnoreCase) && !string.Equals(itemName, oldName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        static bool Append(ArrayList items, object item, string name)
        {
            if (items == null || IsTaken(items, name, null))
                return false;
            items.Add(item);
            return true;
        }
        static bool RemoveAt(ArrayList items, uint index)
        {
            if (items == null || index >= items.Count)
                return false;
            items.RemoveAt((int) index);
            return true;
        }
        /* take the item out at from and put it in at to */
        static bool Move(ArrayList items, uint from, uint to)
        {
            if (items == null || from >= items.Count || to >= items.Count)
                return false;
            object item = items[(int) from];
            items.RemoveAt((int) from);
            items.Insert((int) to, item);
            return true;
        }

        /* newName carries back the proposed name */
        static ValidationResult GetValidName(ArrayList siblings, string oldName, ref string newName, string defaultName)
        {
            ValidationResult result = ValidationResult.NoChange;
            string name = newName ?? "";
            if (name.IndexOfAny(InvalidNameChars.ToCharArray()) >= 0)
            {
                result = ValidationResult.InvalidChars;
                name = string.Concat(name.Split(InvalidNameChars.ToCharArray()));
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                if (result == ValidationResult.NoChange)
                    result = ValidationResult.EmptyName;
                name = string.IsNullOrWhiteSpace(oldName) ? defaultName : oldName;
            }
            string proposed = name;
            for (int number = 2; siblings != null && IsTaken(siblings, proposed, oldName); number++)
            {
                proposed = name + " (" + number + ")";
            }
            if (result == ValidationResult.NoChange && proposed != name)
                result = ValidationResult.AlreadyExists;
            newName = proposed;
            return result;
        }

        static byte[] DeriveKey(string password, byte[] salt)
        {
            using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256))
            {
                return derived.GetBytes(32);
            }
        }
        static byte[] Serialize(RegistrationFolder folder)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                _serializer.WriteObject(stream, folder);
                return stream.ToArray();
            }
        }
        static RegistrationFolder Deserialize(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                return (RegistrationFolder) _serializer.ReadObject(stream);
            }
        }
    }
}
