/*
 * Defines the COM-visible contract of a message-file reader: enums that pick a message kind, a
 * message field or a storage kind, structs that carry an attachment or a storage element, and the
 * dual IMsgHeader interface. The interface groups storage access, opening and closing a message,
 * header and content lookup, attachments by index or name, recipient lists and the file path.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace MsgHeader
{
	#region Enum/Struct Type for Msg files

    [ComVisible(true)]
    public enum MsgType
    {
        MsgInvalid = 0,
        MsgEMail,
        MsgReport,
        MsgTask,
        MsgTaskReq,
        MsgTaskAcc
    }

    [ComVisible(true)]
    public enum MsgData
    {
        /// <summary>
        /// Values rise by one from 0, so MsgDate is 5 and MsgBody is 7; a COM client passing the
        /// number gets the matching field.
        /// </summary>
        MsgSubject = 0,
        MsgFrom,
        MsgSenderName,
        MsgTo,
        MsgCC,
        MsgDate,
        MsgID,
        MsgBody
    }

    [ComVisible(true)]
    public enum StgType
    {
        StgUnspec = 0,
        StgAttach,
        StgRecip
    }
    #endregion

    #region Consts for Storage indices

    public enum STATFLAG : uint
    {
        STATFLAG_DEFAULT = 0,
        STATFLAG_NONAME = 1,
        STATFLAG_NOOPEN = 2
    }
    /// <summary>
    /// Flags lets these be combined, for example STGC_OVERWRITE | STGC_CONSOLIDATE = 9, and cast to
    /// the uint that IStorage.Commit takes.
    /// </summary>
    [Flags]
    public enum STGC
    {
        STGC_DEFAULT = 0,
        STGC_OVERWRITE = 1,
        STGC_ONLYIFCURRENT = 2,
        STGC_DANGEROUSLYCOMMITMERELYTODISKCACHE = 4,
        STGC_CONSOLIDATE = 8
    };

    #endregion


    #region Struct

    /// <summary>
    /// This structure shows the attached file in the CDO-Body.
    /// </summary>
    [ComVisible(true)]
    public struct strAttachment
    {
        public string sName;
        public int nSize;
        public byte[] sContent;
    };


    /// <summary>
    /// Carries one element of the storage tree: its name, content bytes, size and nesting level.
    /// </summary>
    [ComVisible(true)]
    public struct strStgInfo
    {
        public string sName;
        public byte[] sContent;
        public int nSize;
        public int nLevel;
    }
    #endregion

    #region IMsgHeader Interface

    /// <summary>
    /// InterfaceIsDual exposes the members through both the vtable and IDispatch, so late-bound
    /// script clients can call them; ArrayList and plain arrays appear because generic types cannot
    /// be exposed to COM.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMsgHeader
    {
        // API for Storage interface

        #region Storage function

        ArrayList StgProp { get; }

        int StgCount { get; }

        #endregion

        // API for Msg files
        #region API for Msg-file

        #region MsgOperation

        bool MsgOpen(string sMsg);

        void MsgClose();
        #endregion

        #region MsgAttribute

        string MsgGetContent(string sStrName);

        string MsgGetHeader(string sHeader);

        string MsgGetData(MsgData nData);
        #endregion

        #region MsgAttachment

        int AttachmentCount { get; }

        int AttachmentFind(String sAttName);

        string AttachmentName(int i);

        bool AttachmentSave(int i, string sPath);

        bool AttachmentSaveByName(string sName, string sPath);
        #endregion

        #region MsgRecipients
        string[] RecipAddresses { get; }

        string[] RecipNames { get; }
        #endregion

        #region MsgFullPath
        string MsgFullPath { get; }
        #endregion

        // API for Msg files
        #endregion
    }

    #endregion

}
