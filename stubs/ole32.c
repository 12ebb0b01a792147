/*
 * Stand-in for OLE32.DLL's StgIsStorageFile and StgOpenStorage, which this Linux machine lacks.
 * It opens a compound file read-only through libgsf and hands back real COM objects over it:
 * IStorage, IEnumSTATSTG and IStream vtables in OLE's slot order. Only the methods MsgHeader
 * calls do work; the other slots answer E_NOTIMPL. Mono maps DllImport("OLE32.DLL") to this
 * library through MsgHeader.dll.config.
 */
#include <gsf/gsf.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define STG_E_FILENOTFOUND ((HRESULT)0x80030002)
#define STG_E_INVALIDPOINTER ((HRESULT)0x80030009)
#define STG_E_READFAULT ((HRESULT)0x8003001E)
#define STG_E_FILEALREADYEXISTS ((HRESULT)0x80030050)

#define STGTY_STORAGE 1
#define STGTY_STREAM 2
#define STATFLAG_NONAME 1

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct {
	WCHAR *pwcsName;
	uint32_t type;
	uint64_t cbSize;
	FILETIME mtime, ctime, atime;
	uint32_t grfMode, grfLocksSupported;
	GUID clsid;
	uint32_t grfStateBits, reserved;
} STATSTG;

/* One layout serves the three kinds: a storage or a stream over m_pInput, or an enumerator of
 * the children of the storage m_pInput, standing at m_nIndex. */
typedef struct {
	void **pVtbl;
	uint32_t nIid;
	volatile gint nRef;
	GsfInput *m_pInput;
	int m_nIndex;
} Obj;

/* libgsf shares state between a file's children without locks, and Mono releases objects on
 * its finalizer thread: every call into libgsf holds this lock. */
static GMutex s_lock;

static void *StorageVtbl[18], *EnumVtbl[7], *StreamVtbl[14];

static Obj *NewObj(void **pVtbl, uint32_t nIid, GsfInput *pInput, int nIndex)
{
	Obj *pObj = g_new0(Obj, 1);
	pObj->pVtbl = pVtbl;
	pObj->nIid = nIid;
	pObj->nRef = 1;
	pObj->m_pInput = pInput;
	pObj->m_nIndex = nIndex;
	return pObj;
}

static int IsStorage(GsfInput *pInput)
{
	return GSF_IS_INFILE(pInput) && gsf_infile_num_children(GSF_INFILE(pInput)) >= 0;
}

/* The OLE interfaces' IIDs are {nIid-0000-0000-C000-000000000046}; IUnknown's nIid is 0. */
static HRESULT QueryInterface(Obj *pThis, const GUID *riid, void **ppv)
{
	static const uint8_t aTail[8] = { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
	if (riid->Data2 == 0 && riid->Data3 == 0 && memcmp(riid->Data4, aTail, 8) == 0
		&& (riid->Data1 == 0 || riid->Data1 == pThis->nIid)) {
		g_atomic_int_inc(&pThis->nRef);
		*ppv = pThis;
		return S_OK;
	}
	*ppv = NULL;
	return E_NOINTERFACE;
}

static uint32_t AddRef(Obj *pThis)
{
	g_atomic_int_inc(&pThis->nRef);
	return pThis->nRef;
}

static uint32_t Release(Obj *pThis)
{
	if (!g_atomic_int_dec_and_test(&pThis->nRef))
		return pThis->nRef;
	g_mutex_lock(&s_lock);
	g_object_unref(pThis->m_pInput);
	g_mutex_unlock(&s_lock);
	g_free(pThis);
	return 0;
}

static HRESULT NotImpl(void)
{
	return E_NOTIMPL;
}

/* Opens the child sName of the storage pThis when it is a storage (bStorage) or a stream. */
static HRESULT OpenChild(Obj *pThis, const WCHAR *pwcsName, int bStorage, Obj **ppOut)
{
	HRESULT hr = STG_E_FILENOTFOUND;
	char *sName = g_utf16_to_utf8(pwcsName, -1, NULL, NULL, NULL);
	*ppOut = NULL;
	g_mutex_lock(&s_lock);
	GsfInput *pChild = sName ? gsf_infile_child_by_name(GSF_INFILE(pThis->m_pInput), sName) : NULL;
	if (pChild && IsStorage(pChild) == bStorage) {
		*ppOut = NewObj(bStorage ? StorageVtbl : StreamVtbl, bStorage ? 0x0B : 0x0C, pChild, 0);
		hr = S_OK;
	} else if (pChild)
		g_object_unref(pChild);
	g_mutex_unlock(&s_lock);
	g_free(sName);
	return hr;
}

/* Fills pStat for pInput, named sName; called with s_lock held. */
static void FillStat(STATSTG *pStat, GsfInput *pInput, const char *sName, uint32_t grfStatFlag)
{
	memset(pStat, 0, sizeof *pStat);
	if (!(grfStatFlag & STATFLAG_NONAME) && sName)
		pStat->pwcsName = g_utf8_to_utf16(sName, -1, NULL, NULL, NULL);
	if (IsStorage(pInput))
		pStat->type = STGTY_STORAGE;
	else {
		pStat->type = STGTY_STREAM;
		pStat->cbSize = gsf_input_size(pInput);
	}
}

static HRESULT StgOpenStream(Obj *pThis, const WCHAR *pwcsName, void *reserved1, uint32_t grfMode,
	uint32_t reserved2, Obj **ppstm)
{
	return OpenChild(pThis, pwcsName, 0, ppstm);
}

static HRESULT StgOpenStorageChild(Obj *pThis, const WCHAR *pwcsName, Obj *pstgPriority, uint32_t grfMode,
	void *snbExclude, uint32_t reserved, Obj **ppstg)
{
	return OpenChild(pThis, pwcsName, 1, ppstg);
}

static HRESULT StgEnumElements(Obj *pThis, uint32_t reserved1, void *reserved2, uint32_t reserved3, Obj **ppenum)
{
	*ppenum = NewObj(EnumVtbl, 0x0D, g_object_ref(pThis->m_pInput), 0);
	return S_OK;
}

static HRESULT StgStat(Obj *pThis, STATSTG *pstatstg, uint32_t grfStatFlag)
{
	g_mutex_lock(&s_lock);
	FillStat(pstatstg, pThis->m_pInput, gsf_input_name(pThis->m_pInput), grfStatFlag);
	g_mutex_unlock(&s_lock);
	return S_OK;
}

static void *StorageVtbl[18] = {
	QueryInterface, AddRef, Release,
	NotImpl /* CreateStream */, StgOpenStream, NotImpl /* CreateStorage */, StgOpenStorageChild,
	NotImpl /* CopyTo */, NotImpl /* MoveElementTo */, NotImpl /* Commit */, NotImpl /* Revert */,
	StgEnumElements, NotImpl /* DestroyElement */, NotImpl /* RenameElement */,
	NotImpl /* SetElementTimes */, NotImpl /* SetClass */, NotImpl /* SetStateBits */, StgStat
};

static HRESULT EnumNext(Obj *pThis, uint32_t celt, STATSTG *rgelt, uint32_t *pceltFetched)
{
	uint32_t nFetched = 0;
	g_mutex_lock(&s_lock);
	GsfInfile *pStg = GSF_INFILE(pThis->m_pInput);
	while (nFetched < celt && pThis->m_nIndex < gsf_infile_num_children(pStg)) {
		int nIndex = pThis->m_nIndex++;
		GsfInput *pChild = gsf_infile_child_by_index(pStg, nIndex);
		if (!pChild)
			continue;
		FillStat(&rgelt[nFetched++], pChild, gsf_infile_name_by_index(pStg, nIndex), 0);
		g_object_unref(pChild);
	}
	g_mutex_unlock(&s_lock);
	if (pceltFetched)
		*pceltFetched = nFetched;
	return nFetched == celt ? S_OK : S_FALSE;
}

static HRESULT EnumSkip(Obj *pThis, uint32_t celt)
{
	pThis->m_nIndex += celt;
	return S_OK;
}

static HRESULT EnumReset(Obj *pThis)
{
	pThis->m_nIndex = 0;
	return S_OK;
}

static HRESULT EnumClone(Obj *pThis, Obj **ppenum)
{
	*ppenum = NewObj(EnumVtbl, 0x0D, g_object_ref(pThis->m_pInput), pThis->m_nIndex);
	return S_OK;
}

static void *EnumVtbl[7] = { QueryInterface, AddRef, Release, EnumNext, EnumSkip, EnumReset, EnumClone };

static HRESULT StmRead(Obj *pThis, void *pv, uint32_t cb, uint32_t *pcbRead)
{
	HRESULT hr = S_OK;
	g_mutex_lock(&s_lock);
	gsf_off_t nLeft = gsf_input_remaining(pThis->m_pInput);
	uint32_t nRead = (gsf_off_t)cb < nLeft ? cb : (uint32_t)nLeft;
	if (nRead > 0 && !gsf_input_read(pThis->m_pInput, nRead, pv)) {
		nRead = 0;
		hr = STG_E_READFAULT;
	}
	g_mutex_unlock(&s_lock);
	if (pcbRead)
		*pcbRead = nRead;
	return hr;
}

static void *StreamVtbl[14] = {
	QueryInterface, AddRef, Release, StmRead, NotImpl /* Write */,
	NotImpl /* Seek */, NotImpl /* SetSize */, NotImpl /* CopyTo */, NotImpl /* Commit */, NotImpl /* Revert */,
	NotImpl /* LockRegion */, NotImpl /* UnlockRegion */, NotImpl /* Stat */, NotImpl /* Clone */
};

/* S_OK when the file begins with the compound file signature, S_FALSE when it doesn't. */
HRESULT StgIsStorageFile(const WCHAR *pwcsName)
{
	static const unsigned char aSignature[8] = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
	unsigned char aHead[8];
	char *sName = g_utf16_to_utf8(pwcsName, -1, NULL, NULL, NULL);
	FILE *pFile = sName ? fopen(sName, "rb") : NULL;
	g_free(sName);
	if (!pFile)
		return STG_E_FILENOTFOUND;
	size_t nRead = fread(aHead, 1, sizeof aHead, pFile);
	fclose(pFile);
	return nRead == sizeof aHead && memcmp(aHead, aSignature, sizeof aHead) == 0 ? S_OK : S_FALSE;
}

HRESULT StgOpenStorage(const WCHAR *pwcsName, Obj *pstgPriority, uint32_t grfMode, void *snbExclude,
	uint32_t reserved, Obj **ppstgOpen)
{
	HRESULT hr = STG_E_FILENOTFOUND;
	if (!ppstgOpen)
		return STG_E_INVALIDPOINTER;
	*ppstgOpen = NULL;
	char *sName = g_utf16_to_utf8(pwcsName, -1, NULL, NULL, NULL);
	g_mutex_lock(&s_lock);
	GsfInput *pInput = sName ? gsf_input_stdio_new(sName, NULL) : NULL;
	if (pInput) {
		GsfInfile *pStg = gsf_infile_msole_new(pInput, NULL);
		g_object_unref(pInput);
		hr = STG_E_FILEALREADYEXISTS;
		if (pStg) {
			*ppstgOpen = NewObj(StorageVtbl, 0x0B, GSF_INPUT(pStg), 0);
			hr = S_OK;
		}
	}
	g_mutex_unlock(&s_lock);
	g_free(sName);
	return hr;
}
