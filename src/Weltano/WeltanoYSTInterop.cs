/*
 * Wraps a native cloud-key DLL: Init loads it and binds each export to a delegate field, and the
 * public methods call those delegates and copy native buffers into managed strings and byte
 * arrays, passing each returned buffer back to WeltanoYSTCloudKeyFreeMemory. Get hands out one
 * lazily created shared instance, while every direct construction calls Init and loads the library
 * again. After a failed native call, GetCloudKeyLastErrorMsg supplies the text that
 * MountAllCloudKeyWithNoLogin throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NetcaPkiLib;

namespace Weltano
{
    /// <summary>
    /// Binds the functions of WeltanoYSTCloudKey.dll at runtime through LoadLibrary and
    /// GetProcAddress, so the program still starts when the DLL is absent. Any export that is not
    /// found leaves its delegate null, and the wrapper that uses it then throws
    /// NullReferenceException.
    /// </summary>
    public class WeltanoYSTInterop
    {
        private const int WELTANO_YSTCLOUDKEY_SUCCESS = 1;
        private const int WELTANO_YSTCLOUDKEY_FAIL = -1;
        /// <summary>
        /// GetStaffSeal accepts this code as well as success, and then records an empty seal list
        /// instead of failing.
        /// </summary>
        private const int WELTANO_YSTCLOUDKEY_GETSEALINFO_EMPTY = -31;

        /// <summary>
        /// USE_SEAL_TYPE_STAFF is the dictionary key GetStaffSeal stores its list under.
        /// </summary>
        public const int USE_SEAL_TYPE_STAFF = 0;
        public const int USE_SEAL_TYPE_ORGANIZATION = 1;
        public const int USE_SEAL_TYPE_ARTIFIFCIAL = 2;

        /// <summary>
        /// GetStaffSeal always requests SEAL_TYPE_PICTUTRE.
        /// </summary>
        public const int SEAL_TYPE_PICTUTRE = 1;
        public const int SEAL_TYPE_GM0031 = 2;

        /// <summary>
        /// The message buffer is allocated by the DLL and has to be handed back to
        /// WeltanoYSTCloudKeyFreeMemory, not to a managed free.
        /// </summary>
        public delegate int _dllWeltanoYSTCloudKeyLastErrorMessage(out nint errorMsg, out int errorMsgLength);
        private _dllWeltanoYSTCloudKeyLastErrorMessage WeltanoYSTCloudKeyLastErrorMessage = null;

        public delegate int _dllWeltanoYSTCloudKeyLastErrorCode();
        private _dllWeltanoYSTCloudKeyLastErrorCode WeltanoYSTCloudKeyLastErrorCode = null;

        public delegate int _dllWeltanoYSTCloudKeyFreeMemory(nint mem);
        private _dllWeltanoYSTCloudKeyFreeMemory WeltanoYSTCloudKeyFreeMemory = null;

        /// <summary>
        /// On success MountAllCloudKeyWithNoLogin frees the reply pointer through
        /// WeltanoYSTCloudKeyFreeMemory without reading it.
        /// </summary>
        public delegate int _dllWeltanoYSTMountAllCloudKeyWithNoLogin(byte[] configJson, int configJsonLength, out nint responJSON, out int responLength);
        private _dllWeltanoYSTMountAllCloudKeyWithNoLogin WeltanoYSTMountAllCloudKeyWithNoLogin = null;

        public delegate int _dllWeltanoYSTUnMountCloudKey();
        private _dllWeltanoYSTUnMountCloudKey WeltanoYSTUnMountCloudKey = null;

        public delegate int _dllWeltanoYSTSetUseSealType(int type);
        private _dllWeltanoYSTSetUseSealType WeltanoYSTSetUseSealType = null;

        /// <summary>
        /// The handle returned here is what WeltanoYSTGetSealCount and WeltanoYSTGetSealStream read
        /// from.
        /// </summary>
        public delegate int _dllWeltanoYSTGetStaffSeal(int sealType, byte[] certEncode, int certLength, out nint outhSeal);
        private _dllWeltanoYSTGetStaffSeal WeltanoYSTGetStaffSeal = null;

        public delegate int _dllWeltanoYSTGetSeal(int sealType, byte[] token, int tokenLength, byte[] certEncode, int certLength, out nint outhSeal);
        private _dllWeltanoYSTGetSeal WeltanoYSTGetSeal = null;

        public delegate int _dllWeltanoYSTGetSealCount(nint hSeal);
        private _dllWeltanoYSTGetSealCount WeltanoYSTGetSealCount = null;

        /// <summary>
        /// Valid indexes run from 0 to the count from WeltanoYSTGetSealCount minus one; each stream
        /// is a separate buffer to free.
        /// </summary>
        public delegate int _dllWeltanoYSTGetSealStream(nint hSeal, int index, out nint sealStream, out int sealStreamLength);
        private _dllWeltanoYSTGetSealStream WeltanoYSTGetSealStream = null;

        private static WeltanoYSTInterop _Singleton;

        [DllImport("kernel32.dll")]
        public static extern nint LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern nint GetProcAddress(nint hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(nint hModule);

        /// <summary>
        /// Holds the handle from the latest Init; it stays 0 when LoadLibrary failed, and then no
        /// delegate is bound.
        /// </summary>
        private nint m_hModule = 0;

        /// <summary>
        /// The result of Init is discarded, so construction succeeds even when the DLL cannot be
        /// loaded.
        /// </summary>
        public WeltanoYSTInterop()
        {
            Init();
        }

        /// <summary>
        /// The handle from this probe is freed again; Init loads the DLL for its own use.
        /// </summary>
        public static bool IsYSTInstalled()
        {
            var hModule = LoadLibrary("WeltanoYSTCloudKey.dll");
            if (hModule != 0)
            {
                FreeLibrary(hModule);
            }
            return hModule != 0;
        }

        /// <summary>
        /// Creates the instance on first call and returns the same one afterwards.
        /// </summary>
        public static WeltanoYSTInterop Get()
        {
            if (_Singleton == null)
            {
                _Singleton = new WeltanoYSTInterop();
            }
            return _Singleton;
        }

        /// <summary>
        /// Counts bytes up to the first zero byte, which is not counted: the bytes 'a', 'b', 0 give
        /// 2. The scan relies on a terminator being present in the buffer.
        /// </summary>
        private int GetStringLength(nint str)
        {
            var length = 0;
            while (true)
            {
                byte b = Marshal.ReadByte(str, length);
                if (b == 0)
                {
                    break;
                }
                length++;
            }
            return length;
        }

        private String GetUtf8String(nint str)
        {
            var length = GetStringLength(str);
            return GetUtf8String(str, length);
        }

        /// <summary>
        /// A length of 0 returns an empty string without touching the pointer. A UTF8Encoding built
        /// with the default constructor replaces invalid byte sequences with U+FFFD instead of
        /// throwing.
        /// </summary>
        private String GetUtf8String(nint str, int length)
        {
            if (length == 0)
            {
                return "";
            }
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                bytes[i] = Marshal.ReadByte(str, i);
            }
            System.Text.UTF8Encoding conver = new System.Text.UTF8Encoding();
            return conver.GetString(bytes);
        }

        /// <summary>
        /// Copies exactly length bytes; a length of 0 yields an empty array.
        /// </summary>
        private byte[] GetByteArray(nint data, int length)
        {
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                bytes[i] = Marshal.ReadByte(data, i);
            }
            return bytes;
        }

        /// <summary>
        /// Returns false only when LoadLibrary fails; it returns true even when some exports are
        /// missing. Each call loads the library again and overwrites m_hModule, so repeated calls
        /// raise the module's reference count.
        /// </summary>
        public bool Init()
        {
            m_hModule = LoadLibrary("WeltanoYSTCloudKey.dll");
            if (m_hModule == 0)
            {
                return false;
            }

            // The same pointer variable is reused for each lookup; every binding is guarded by its
            // own nonzero check.
            nint functionPoint = 0;
            functionPoint = GetProcAddress(m_hModule, "WeltanoYSTCloudKeyLastErrorMessage");
            if (functionPoint != 0)
            {
                WeltanoYSTCloudKeyLastErrorMessage = (_dllWeltanoYSTCloudKeyLastErrorMessage)Marshal.GetDelegateForFunctionPointer(functionPoint, typeof(_dllWeltanoYSTCloudKeyLastErrorMessage));
            }
            functionPoint = GetProcAddress(m_hModule, "WeltanoYSTCloudKeyLastErrorCode");
            if (functionPoint != 0)
            {
                WeltanoYSTCloudKeyLastErrorCode = (_dllWeltanoYSTCloudKeyLastErrorCode)Marshal.GetDelegateForFunctionPointer(functionPoint, typeof(_dllWeltanoYSTCloudKeyLastErrorCode));
            }
            functionPoint = GetProcAddress(m_hModule, "WeltanoYSTCloudKeyFreeMemory");
            if (functionPoint != 0)
            {
                WeltanoYSTCloudKeyFreeMemory = (_dllWeltanoYSTCloudKeyFreeMemory)Marshal.GetDelegateForFunctionPointer(functionPoint, typeof(_dllWeltanoYSTCloudKeyFreeMemory));
            }
            functionPoint = GetProcAddress(m_hModule, "WeltanoYSTMountAllCloudKeyWithNoLogin");
            if (functionPoint != 0)
            {
                WeltanoYSTMountAllCloudKeyWithNoLogin = (_dllWeltanoYSTMountAllCloudKeyWithNoLogin)Marshal.GetDelegateForFunctionPointer(functionPoint, typeof(_dllWeltanoYSTMountAllCloudKeyWithNoLogin));
            }
            functionPoint = GetProcAddress(m_hModule, "WeltanoYSTUnMountCloudKey");
            if (functionPoint != 0)
            {
                WeltanoYSTUnMountCloudKey = (_dllWeltanoYSTUnMountCloudKey)Marshal.GetDelegateForFunctionPointer(functionPoint, typeof(_dllWeltanoYSTUnMountCloudKey));
            }
            functionPoint = GetProcAddress(m_hModule, "WeltanoYSTSetUseSealType");
            if (functionPoint != 0)
            {
                WeltanoYSTSetUseSealType = (_dllWeltanoYSTSetUseSealType )Marshal.GetDelegateForFunctionPointer(functionPoint, typeof(_dllWeltanoYSTSetUseSealType));
            }
            functionPoint = GetProcAddress(m_hModule, "WeltanoYSTGetStaffSeal");
            if (functionPoint != 0)
            {
                WeltanoYSTGetStaffSeal = (_dllWeltanoYSTGetStaffSeal)Marshal.GetDelegateForFunctionPointer(functionPoint, typeof(_dllWeltanoYSTGetStaffSeal));
            }
            functionPoint = GetProcAddress(m_hModule, "WeltanoYSTGetSeal");
            if (functionPoint != 0)
            {
                WeltanoYSTGetSeal = (_dllWeltanoYSTGetSeal)Marshal.GetDelegateForFunctionPointer(functionPoint, typeof(_dllWeltanoYSTGetSeal));
            }
            functionPoint = GetProcAddress(m_hModule, "WeltanoYSTGetSealCount");
            if (functionPoint != 0)
            {
                WeltanoYSTGetSealCount = (_dllWeltanoYSTGetSealCount)Marshal.GetDelegateForFunctionPointer(functionPoint, typeof(_dllWeltanoYSTGetSealCount));
            }
            functionPoint = GetProcAddress(m_hModule, "WeltanoYSTGetSealStream");
            if (functionPoint != 0)
            {
                WeltanoYSTGetSealStream = (_dllWeltanoYSTGetSealStream)Marshal.GetDelegateForFunctionPointer(functionPoint, typeof(_dllWeltanoYSTGetSealStream));
            }

            return true;
        }

        /// <summary>
        /// A failed lookup returns false and adds nothing. Otherwise adds an entry under
        /// USE_SEAL_TYPE_STAFF, an empty list when there are no seals, and returns true. A second
        /// call with the same dictionary throws, because Dictionary.Add rejects a duplicate key.
        /// </summary>
        public bool GetStaffSeal(Certificate cert, ref Dictionary<int, List<byte[]>> sealInfo)
        {
            int ret;
            List<byte[]> seals = new List<byte[]>();

            // The string from cert.Encode is turned into bytes with Encoding.Default, so the bytes
            // sent depend on the platform's default encoding.
            byte[] certEncode = System.Text.Encoding.Default.GetBytes((string)cert.Encode(3));
            IntPtr hSeal = IntPtr.Zero;

            ret = WeltanoYSTGetStaffSeal(SEAL_TYPE_PICTUTRE, certEncode, certEncode.Length, out hSeal);
            // A return of -31 passes this check and skips the loop below, so the dictionary
            // receives an empty list and the method returns true.
            if (ret != WELTANO_YSTCLOUDKEY_SUCCESS && ret != WELTANO_YSTCLOUDKEY_GETSEALINFO_EMPTY)
            {
                return false;
            }
            if (ret == WELTANO_YSTCLOUDKEY_SUCCESS)
            {
                // A count of zero or less runs no iterations.
                int count = WeltanoYSTGetSealCount(hSeal);
                for (int i = 0; i < count; i++)
                {
                    IntPtr pSeal;
                    int nSealLen;
                    ret = WeltanoYSTGetSealStream(hSeal, i, out pSeal, out nSealLen);
                    // A stream that fails to load is skipped without error, so the list can hold
                    // fewer entries than the count.
                    if (ret == WELTANO_YSTCLOUDKEY_SUCCESS)
                    {
                        byte[] seal = new byte[nSealLen];
                        // Copies the native stream into managed memory before freeing it, because
                        // the pointer is invalid after WeltanoYSTCloudKeyFreeMemory.
                        Marshal.Copy(pSeal, seal, 0, nSealLen);
                        seals.Add(seal);
                        WeltanoYSTCloudKeyFreeMemory(pSeal);
                    }
                }
            }
            sealInfo.Add(USE_SEAL_TYPE_STAFF, seals);
            return true;
        }

        /// <summary>
        /// The native return code is discarded.
        /// </summary>
        public void UnMountCloudKey()
        {
            WeltanoYSTUnMountCloudKey();
        }

        /// <summary>
        /// Falls back to the fixed default text when the native call does not return success or
        /// gives a null pointer, and also when decoding throws. The length reported by the DLL is
        /// used instead of scanning for a terminator.
        /// </summary>
        public string GetCloudKeyLastErrorMsg()
        {
            string msg = "调用云设备异常";
            nint ptrMsg = 0;
            int ptrLen = 0;
            int ret = WeltanoYSTCloudKeyLastErrorMessage(out ptrMsg, out ptrLen);
            if (ret != WELTANO_YSTCLOUDKEY_SUCCESS || ptrMsg == 0)
            {
                return msg;
            }
            try
            {
                msg = GetUtf8String(ptrMsg, ptrLen);
            }
            catch
            {
            }
            // Runs after the decode attempt whether it succeeded or not, since the text has
            // already been copied into a managed string.
            WeltanoYSTCloudKeyFreeMemory(ptrMsg);
            return msg;
        }

        /// <summary>
        /// Returns the native code unchanged.
        /// </summary>
        public int GetCloudKeyLastErrorCode()
        {
            return WeltanoYSTCloudKeyLastErrorCode();
        }

        /// <summary>
        /// Sends the configuration as UTF-8 bytes with an explicit length, so no terminator is
        /// appended.
        /// </summary>
        public void MountAllCloudKeyWithNoLogin(string jsonConfig)
        {
            byte[] byteConfig = System.Text.UTF8Encoding.UTF8.GetBytes(jsonConfig);
            if (byteConfig == null)
            {
                throw new Exception("UTF8编码配置参数失败");
            }
            nint outReply;
            int  outReplyLength;
            int ret = WeltanoYSTMountAllCloudKeyWithNoLogin(byteConfig, byteConfig.Length, out outReply, out outReplyLength);
            // On failure the exception carries the DLL's last error text, and the reply pointer is
            // left as returned.
            if (WELTANO_YSTCLOUDKEY_SUCCESS != ret)
            {
                throw new Exception(GetCloudKeyLastErrorMsg());
            } else
            {
                if (outReply != 0)
                {
                    WeltanoYSTCloudKeyFreeMemory(outReply);
                }
            }
        }

        /// <summary>
        /// Returns the native code unchanged; 1 means success for this DLL.
        /// </summary>
        public int SetUseSealType(int type)
        {
            return WeltanoYSTSetUseSealType(type);
        }
    }
}
