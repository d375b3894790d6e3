/*
 * Binds exports of two native NETCA libraries at run time and uses them to read seals from signing
 * devices and to sign hashes. The constructor loads NETCA_CRYPTO.dll and Netca_SignSeal.dll and
 * wraps each export it finds in a delegate field, and Get shares one instance so that loading
 * happens once. GetSealFromDevice walks devices and key pairs to find the one holding a given
 * certificate, then reads that device's seals into the caller's dictionary. signHash and signHash2
 * rebuild a native certificate handle, look up its device signing key pair, sign the hash and
 * return base64.
 */
using NetcaPkiLib;
using BriroTor;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Weltano
{
    public class NetcaInterop
    {
        /// <summary>
        /// Status the PKI functions return on success; any other value is treated as failure.
        /// </summary>
        private const int NETCA_PKI_SUCCESS = 1;
        /// <summary>
        /// Success status of the seal functions, checked the same way.
        /// </summary>
        private const int NETCA_SEAL_SUCCESS = 1;
        private const int NETCA_PKI_SEARCH_KEYPAIR_FLAG_DEVICE = 0x10000000;   //加密设备
        /// <summary>
        /// Purpose value that selects the signing key pair in NetcaPKICertGetCertKeyPair.
        /// </summary>
        private const int NETCA_PKI_CERT_PURPOSE_SIGN = 2;
        /// <summary>
        /// Seal type values, used as the result key in GetSealFromDevice and compared with what
        /// NetcaSealGetType returns for each seal.
        /// </summary>
        public const int NETCA_SEAL_TYPE_NETCA_SEAL = 1;
        public const int NETCA_SEAL_TYPE_SES_SEAL = 2;


        #region PKI_DLL

        //查找设备集合
        public delegate IntPtr _dllNetcaPKICryptoGetAllDevices(int type, int flag);

        /// <summary>
        /// Each delegate field stays null until NetcaInit or SealInit finds its export; calling a
        /// null one throws NullReferenceException.
        /// </summary>
        private _dllNetcaPKICryptoGetAllDevices NetcaPKICryptoGetAllDevices;

        //获得设备集合中的特定设备
        public delegate IntPtr _dllNetcaPKICryptoGetDevice(IntPtr hDeviceSet, int index);

        private _dllNetcaPKICryptoGetDevice NetcaPKICryptoGetDevice;

        //获得设备集合中的设备个数
        public delegate int _dllNetcaPKICryptoGetDeviceCount(IntPtr hDeviceSet);

        private _dllNetcaPKICryptoGetDeviceCount NetcaPKICryptoGetDeviceCount;

        //释放设备集合
        public delegate int _dllNetcaPKICryptoFreeDevices(IntPtr hDeviceSet);

        private _dllNetcaPKICryptoFreeDevices NetcaPKICryptoFreeDevices;

        //释放设备
        public delegate int _dllNetcaPKICryptoFreeDevice(IntPtr hDevice);

        private _dllNetcaPKICryptoFreeDevice NetcaPKICryptoFreeDevice;

        //获得设备集合中的密钥对个数
        public delegate int _dllNetcaPKICryptoGetKeypairCount(IntPtr hDevice);

        private _dllNetcaPKICryptoGetKeypairCount NetcaPKICryptoGetKeypairCount;

        //获得设备集合中的密钥对
        public delegate IntPtr _dllNetcaPKICryptoGetKeypair(IntPtr hDevice, int index);

        private _dllNetcaPKICryptoGetKeypair NetcaPKICryptoGetKeypair;

        //释放密钥对
        public delegate int _dllNetcaPKICryptoFreeKeypair(IntPtr hDevice);

        private _dllNetcaPKICryptoFreeKeypair NetcaPKICryptoFreeKeypair;

        //获得密钥对中的证书集合中的证书，通常只有一个
        public delegate int _dllNetcaPKICryptoGetCertificate(IntPtr hKeypair, int index, out IntPtr hCert);

        private _dllNetcaPKICryptoGetCertificate NetcaPKICryptoGetCertificate;

        //判断证书是否相同
        public delegate int _dllNetcaPKICertEqual(IntPtr hCert1, IntPtr hCert2);

        /// <summary>
        /// Returns 0 when the two certificates differ; GetSealFromDevice treats any other value as
        /// equal.
        /// </summary>
        private _dllNetcaPKICertEqual NetcaPKICertEqual;

        //从证书中得到证书对应的密钥对
        public delegate IntPtr _dllNetcaPKICertGetCertKeyPair(IntPtr cert, int flag, int purpose, [MarshalAs(UnmanagedType.LPArray)]byte[] pwd);

        /// <summary>
        /// Both sign paths pass a null pwd array.
        /// </summary>
        private _dllNetcaPKICertGetCertKeyPair NetcaPKICertGetCertKeyPair;

        //转换成Netca证书
        public delegate IntPtr _dllNetcaPKICertNewCert(IntPtr data, int len);
        /// <summary>
        /// Builds a native certificate handle from an encoded buffer and its length; zero means the
        /// bytes were not accepted.
        /// </summary>
        private _dllNetcaPKICertNewCert NetcaPKICertNewCert;
        /// <summary>
        /// Frees handles from NetcaPKICertNewCert and NetcaPKICryptoGetCertificate.
        /// </summary>
        public delegate int _dllNetcaPKICertFreeCert(IntPtr cert);

        private _dllNetcaPKICertFreeCert NetcaPKICertFreeCert;

        //释放申请的内存
        public delegate void _dllNetcaPKICryptoFreeMemory(IntPtr mem);

        /// <summary>
        /// Releases the signature buffer that NetcaPKICryptoSignHash hands back.
        /// </summary>
        private _dllNetcaPKICryptoFreeMemory NetcaPKICryptoFreeMemory;

        //对摘要进行数字签名
        public delegate int _dllNetcaPKICryptoSignHash(IntPtr hKeypair, int algo, [MarshalAs(UnmanagedType.LPArray)]byte[] param, [MarshalAs(UnmanagedType.LPArray)]byte[] hash, int hashLen, out IntPtr sign, out int signLen);

        /// <summary>
        /// On success sign points to signLen bytes, which the caller copies and then frees with
        /// NetcaPKICryptoFreeMemory.
        /// </summary>
        private _dllNetcaPKICryptoSignHash NetcaPKICryptoSignHash;
        #endregion



        /// <summary>
        /// Seal functions from Netca_SignSeal.dll: a seal handle is made from a device handle and
        /// freed with NetcaSealFreeHandle, and each buffer they return is released with
        /// NetcaSealFreeMemroy.
        /// </summary>
        public delegate IntPtr _dllNetcaSealCreateHandle(IntPtr handle);
        private _dllNetcaSealCreateHandle NetcaSealCreateHandle;
        public delegate Int32 _dllNetcaSealFreeHandle(IntPtr handle);
        private _dllNetcaSealFreeHandle NetcaSealFreeHandle;
        /// <summary>
        /// Writes the number of seals into sealCount; seals are then addressed by index 0 to
        /// count-1.
        /// </summary>
        public delegate Int32 _dllNetcaSealGetCount(IntPtr handle, out Int32 sealCount);
        private _dllNetcaSealGetCount NetcaSealGetCount;
        /// <summary>
        /// Maps an index to the seal id that the picture, type and data calls take, and returns a
        /// name buffer that must be freed.
        /// </summary>
        public delegate Int32 _dllNetcaSealGetInfor(IntPtr handle, Int32 index, out Int32 sealId, out IntPtr sealName, out Int32 sealNameLen);
        private _dllNetcaSealGetInfor NetcaSealGetInfor;
        /// <summary>
        /// Gives a seal's picture by id as a native buffer and its length.
        /// </summary>
        public delegate Int32 _dllNetcaSealGetPicture(IntPtr handle, Int32 sealId, out IntPtr sealPicture, out Int32 sealPictureLen);
        private _dllNetcaSealGetPicture NetcaSealGetPicture;
        /// <summary>
        /// Returns the seal's type directly instead of a status.
        /// </summary>
        public delegate Int32 _dllNetcaSealGetType(IntPtr handle, Int32 sealId);
        private _dllNetcaSealGetType NetcaSealGetType;
        /// <summary>
        /// Gives the data of an SES-type seal by id, with the same buffer ownership as the picture.
        /// </summary>
        public delegate Int32 _dllNetcaSealGetSealData(IntPtr handle, Int32 sealId, out IntPtr sealData, out Int32 sealDataLen);
        private _dllNetcaSealGetSealData NetcaSealGetSealData;
        /// <summary>
        /// Releases name, picture and data buffers from the seal library.
        /// </summary>
        public delegate Int32 _dllNetcaSealFreeMemroy(IntPtr data);
        private _dllNetcaSealFreeMemroy NetcaSealFreeMemroy;

        /// <summary>
        /// The one instance that Get hands out.
        /// </summary>
        private static NetcaInterop _Singleton;

        #region DLL Interactive

        /// <summary>
        /// Win32 loading functions let the code bind the NETCA exports at run time and probe for
        /// the library without a static import.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(String dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);
        #endregion

        /// <summary>
        /// Module handles kept for the instance's lifetime so that the function pointers behind the
        /// delegates stay valid.
        /// </summary>
        IntPtr m_hNetcaModule = IntPtr.Zero;
        IntPtr m_hSealModule = IntPtr.Zero;
        /// <summary>
        /// The results of both init calls are ignored: a library that fails to load leaves its
        /// delegates null, and the failure shows only when one of them is called.
        /// </summary>
        public NetcaInterop()
        {
            NetcaInit();
            SealInit();
        }

        public static NetcaInterop Get()
        {
            // Created on first call; later calls return the same instance, so the libraries are
            // loaded once.
            if (_Singleton == null)
            {
                _Singleton = new NetcaInterop();
            }

            return _Singleton;
        }

        /// <summary>
        /// A non-zero module handle is enough to count as installed; the probe's handle is freed.
        /// </summary>
        public static bool IsNetcaInstalled()
        {
            IntPtr hModule = LoadLibrary("NETCA_CRYPTO.dll");
            if (hModule != IntPtr.Zero)
            {
                FreeLibrary(hModule);
                return true;
            }

            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false only when the library itself fails to load; a missing export leaves its
        /// delegate null and still yields true.
        /// </summary>
        public bool NetcaInit()
        {
            m_hNetcaModule = LoadLibrary("NETCA_CRYPTO.dll");
            if (m_hNetcaModule == IntPtr.Zero)
            {
                return false;
            }

            IntPtr m_ptr = IntPtr.Zero;

            // Every export is bound the same way: look up its name, and wrap a non-zero pointer as
            // a delegate of the matching signature.
            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICryptoGetAllDevices");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICryptoGetAllDevices = (NetcaInterop._dllNetcaPKICryptoGetAllDevices)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICryptoGetAllDevices));
            }


            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICryptoGetDevice");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICryptoGetDevice = (NetcaInterop._dllNetcaPKICryptoGetDevice)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICryptoGetDevice));
            }


            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICryptoGetDeviceCount");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICryptoGetDeviceCount = (NetcaInterop._dllNetcaPKICryptoGetDeviceCount)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICryptoGetDeviceCount));
            }
            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICryptoFreeDevices");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICryptoFreeDevices = (NetcaInterop._dllNetcaPKICryptoFreeDevices)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICryptoFreeDevices));
            }
            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICryptoFreeDevice");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICryptoFreeDevice = (NetcaInterop._dllNetcaPKICryptoFreeDevice)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICryptoFreeDevice));
            }
            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICryptoGetKeypairCount");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICryptoGetKeypairCount = (NetcaInterop._dllNetcaPKICryptoGetKeypairCount)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICryptoGetKeypairCount));
            }
            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICryptoGetKeypair");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICryptoGetKeypair = (NetcaInterop._dllNetcaPKICryptoGetKeypair)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICryptoGetKeypair));
            }
            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICryptoFreeKeypair");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICryptoFreeKeypair = (NetcaInterop._dllNetcaPKICryptoFreeKeypair)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICryptoFreeKeypair));
            }
            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICryptoGetCertificate");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICryptoGetCertificate = (NetcaInterop._dllNetcaPKICryptoGetCertificate)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICryptoGetCertificate));
            }
            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICertEqual");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICertEqual = (NetcaInterop._dllNetcaPKICertEqual)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICertEqual));
            }
            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICertGetCertKeyPair");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICertGetCertKeyPair = (NetcaInterop._dllNetcaPKICertGetCertKeyPair)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICertGetCertKeyPair));
            }
            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICertNewCert");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICertNewCert = (NetcaInterop._dllNetcaPKICertNewCert)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICertNewCert));
            }
            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICertFreeCert");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICertFreeCert = (NetcaInterop._dllNetcaPKICertFreeCert)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICertFreeCert));
            }
            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICryptoFreeMemory");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICryptoFreeMemory = (NetcaInterop._dllNetcaPKICryptoFreeMemory)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICryptoFreeMemory));
            }
            m_ptr = GetProcAddress(m_hNetcaModule, "NetcaPKICryptoSignHash");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaPKICryptoSignHash = (NetcaInterop._dllNetcaPKICryptoSignHash)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaPKICryptoSignHash));
            }

            return true;
        }

        /// <summary>
        /// Same pattern for the seal library; all its delegates stay null if Netca_SignSeal.dll
        /// doesn't load.
        /// </summary>
        public bool SealInit()
        {
            m_hSealModule = LoadLibrary("Netca_SignSeal.dll");
            if (m_hSealModule == IntPtr.Zero)
            {
                return false;
            }

            IntPtr m_ptr = IntPtr.Zero;
            m_ptr = GetProcAddress(m_hSealModule, "NetcaSealCreateHandle");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaSealCreateHandle = (NetcaInterop._dllNetcaSealCreateHandle)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaSealCreateHandle));
            }

            m_ptr = GetProcAddress(m_hSealModule, "NetcaSealFreeHandle");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaSealFreeHandle = (NetcaInterop._dllNetcaSealFreeHandle)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaSealFreeHandle));
            }

            m_ptr = GetProcAddress(m_hSealModule, "NetcaSealGetCount");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaSealGetCount = (NetcaInterop._dllNetcaSealGetCount)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaSealGetCount));
            }

            m_ptr = GetProcAddress(m_hSealModule, "NetcaSealGetInfor");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaSealGetInfor = (NetcaInterop._dllNetcaSealGetInfor)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaSealGetInfor));
            }

            m_ptr = GetProcAddress(m_hSealModule, "NetcaSealGetPicture");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaSealGetPicture = (NetcaInterop._dllNetcaSealGetPicture)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaSealGetPicture));
            }

            m_ptr = GetProcAddress(m_hSealModule, "NetcaSealGetType");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaSealGetType = (NetcaInterop._dllNetcaSealGetType)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaSealGetType));
            }

            m_ptr = GetProcAddress(m_hSealModule, "NetcaSealGetSealData");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaSealGetSealData = (NetcaInterop._dllNetcaSealGetSealData)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaSealGetSealData));
            }

            m_ptr = GetProcAddress(m_hSealModule, "NetcaSealFreeMemroy");
            if (m_ptr != IntPtr.Zero)
            {
                NetcaSealFreeMemroy = (NetcaInterop._dllNetcaSealFreeMemroy)Marshal.GetDelegateForFunctionPointer(m_ptr, typeof(NetcaInterop._dllNetcaSealFreeMemroy));
            }

            return true;
        }

        /// <summary>
        /// Finds the device key pair whose first certificate equals cert and collects seal bytes
        /// from that device into sealInfo under key type. type only goes to SetUseSealType and
        /// serves as the key; the loop itself takes both NETCA-type pictures and SES-type data.
        /// Returns false when no device set is returned, cert can't be converted or no key pair
        /// matches.
        /// </summary>
        public bool GetSealFromDevice(Certificate cert,int type, ref Dictionary<int, List<byte[]>> sealInfo)
        {
            WeltanoYSTInterop.Get().SetUseSealType(type);
            List<byte[]> retData = new List<byte[]>();
            // A zero handle means no device set, and false is returned before sealInfo is touched.
            IntPtr hDeviceSet = NetcaPKICryptoGetAllDevices(-1, 0);
            if (hDeviceSet == IntPtr.Zero)
            {
                return false;
            }

            bool bfind = false;

            // Devices are indexed 0 to deviceCount-1, and a null device handle is skipped.
            int deviceCount = NetcaPKICryptoGetDeviceCount(hDeviceSet);

            
            for (int i = 0; i < deviceCount; i++)
            {
                IntPtr hDevice = NetcaPKICryptoGetDevice(hDeviceSet, i);
                if (hDevice == IntPtr.Zero)
                {
                    continue;
                }

                int keyPairCount = NetcaPKICryptoGetKeypairCount(hDevice);
                for (int j = 0; j < keyPairCount; j++)
                {
                    // A null key pair handle is skipped.
                    IntPtr hKeyPair = NetcaPKICryptoGetKeypair(hDevice, j);
                    if (hKeyPair == IntPtr.Zero)
                    {
                        continue;
                    }

                    // cert is re-encoded for each key pair: its NETCA-format string is turned into
                    // bytes with the system default code page and copied to unmanaged memory for
                    // NetcaPKICertNewCert.
                    byte[] buffer = Encoding.Default.GetBytes((string)cert.Encode(ENCODE_FORMAT.ENCODE_FORMAT_NETCA));
                    IntPtr pBuffer = Marshal.AllocHGlobal(buffer.Length);
                    if (pBuffer == IntPtr.Zero)
                    {
                        continue;
                    }
                    Marshal.Copy(buffer, 0, pBuffer, buffer.Length);
                    IntPtr hCert0 = NetcaPKICertNewCert(pBuffer, buffer.Length);
                    // A failed conversion ends the whole search: the handles held so far are freed
                    // and false is returned.
                    if (hCert0 == IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pBuffer);
                        NetcaPKICryptoFreeKeypair(hKeyPair);
                        NetcaPKICryptoFreeDevice(hDevice);
                        NetcaPKICryptoFreeDevices(hDeviceSet);
                        return false;
                    }

                    Marshal.FreeHGlobal(pBuffer);

                    int nRet;

                    IntPtr hCert1 = IntPtr.Zero;

                    // Only the key pair's first certificate, at index 0, is compared.
                    nRet = NetcaPKICryptoGetCertificate(hKeyPair, 0, out hCert1);
                    if (NETCA_PKI_SUCCESS == nRet)
                    {
                        // A result of 0 means different certificates: both handles and the key
                        // pair are freed and the next key pair is tried.
                        if (NetcaPKICertEqual(hCert0, hCert1) == 0)
                        {
                            NetcaPKICertFreeCert(hCert0);
                            NetcaPKICertFreeCert(hCert1);
                            NetcaPKICryptoFreeKeypair(hKeyPair);
                            continue;

                        }

                        NetcaPKICertFreeCert(hCert0);
                        NetcaPKICertFreeCert(hCert1);
                        // The match is recorded before any seal is read, so a matching device with
                        // no readable seal still counts as found.
                        bfind = true;

                        // The seal handle comes from the device handle, so the seals read belong
                        // to the device that holds the matched key pair, not to the key pair
                        // itself.
                        IntPtr hSeal = NetcaSealCreateHandle(hDevice);
                        if (hSeal == IntPtr.Zero)
                        {
                            continue;
                        }
                        int iSealCount = -1;
                        // Seals are read only when the count call succeeds and reports at least
                        // one seal; otherwise the else branch releases the seal handle and key
                        // pair.
                        nRet = NetcaSealGetCount(hSeal, out iSealCount);
                        if (nRet == NETCA_SEAL_SUCCESS && iSealCount > 0)
                        {
                            int iSealId = 0;
                            IntPtr pSealName = IntPtr.Zero;
                            int iSealNameLen = -1;
                            for (int k = 0; k < iSealCount; k++)//遍历所有印章
                            {
                                // Seals are walked by index, but every later call uses the id
                                // returned here; the name buffer is freed at once because only the
                                // id is kept.
                                nRet = NetcaSealGetInfor(hSeal, k, out iSealId, out pSealName, out iSealNameLen);//获取印章信息
                                if (NETCA_SEAL_SUCCESS == nRet)
                                {
                                    NetcaSealFreeMemroy(pSealName);
                                    IntPtr pData = IntPtr.Zero;
                                    int dataLen = 0;

                                    // The type is asked per seal id, so one device can put both
                                    // picture and SES data entries into retData.
                                    int nSealType = NetcaSealGetType(hSeal, iSealId);//获取印章类型

                                    // A NETCA-type seal yields its picture, an SES-type seal
                                    // yields its seal data; any other type or a failed read skips
                                    // that seal.
                                    if (NETCA_SEAL_TYPE_NETCA_SEAL == nSealType)
                                    {
                                        nRet = NetcaSealGetPicture(hSeal, iSealId, out pData, out dataLen);//印章图片
                                        if (nRet != NETCA_SEAL_SUCCESS)
                                        {
                                            continue;
                                        }
                                    }

                                    else if (NETCA_SEAL_TYPE_SES_SEAL == nSealType)
                                    {
                                        nRet = NetcaSealGetSealData(hSeal, iSealId, out pData, out dataLen);//获取ses印章
                                        if (nRet != NETCA_SEAL_SUCCESS)
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                    //获取印章数据
                                    byte[] buf = new byte[dataLen];
                                    Marshal.Copy(pData, buf, 0, dataLen);
                                    NetcaSealFreeMemroy(pData);

                                    retData.Add(buf);
                                }
                            }

                            NetcaSealFreeHandle(hSeal);
                            NetcaPKICryptoFreeKeypair(hKeyPair);

                            // bfind is always true here, so the key pair loop ends after the
                            // matching device's seals are read.
                            if (bfind)
                            {
                                break;
                            }

                        }
                        else
                        {
                            NetcaSealFreeHandle(hSeal);
                            NetcaPKICryptoFreeKeypair(hKeyPair);
                        }
                    }
                    else
                    {
                        NetcaPKICertFreeCert(hCert0);
                        NetcaPKICryptoFreeKeypair(hKeyPair);
                    }
                }
                NetcaPKICryptoFreeDevice(hDevice);

                // Stops the device loop once a match was handled, so later devices are not
                // searched.
                if (bfind)
                {
                    break;
                }
            }

            NetcaPKICryptoFreeDevices(hDeviceSet);
            // Without a match, sealInfo is left unchanged.
            if (!bfind)
            {
                return false;
            }

            // The entry is added even when the matching key pair's device holds no seal, so
            // callers get an empty list for that type; Add throws if the same type is already
            // present.
            sealInfo.Add(type, retData);
            return true;
        }

        /// <summary>
        /// Compares the certificate's signature algorithm OID with a fixed string, which must match
        /// exactly.
        /// </summary>
        private bool IsSM2Cert(X509Certificate2 cert)
        {
            string strSm2SigAlgOid = "1.2.156.10197.1.501";
            string SignatureAlgorithm = cert.SignatureAlgorithm.Value;
            if (SignatureAlgorithm.Equals(strSm2SigAlgOid))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Signs a precomputed hash with the device key pair of cert and returns base64, or null
        /// when conversion, key lookup or signing fails. The native certificate handle is freed
        /// right after the key pair lookup, and the key pair right after signing.
        /// </summary>
        public string signHash(X509Certificate2 cert, byte[] hash)
        {
            try
            {

                // RawData is the DER encoding, so the native handle here is built from DER, while
                // GetSealFromDevice and signHash2 use the NETCA-format encoding.
                byte[] buffer = cert.RawData;
                X509Certificate2 sscert = new X509Certificate2(buffer);
                IntPtr pBuffer = Marshal.AllocHGlobal(buffer.Length);
                if (pBuffer == IntPtr.Zero) { return null; }
                Marshal.Copy(buffer, 0, pBuffer, buffer.Length);
                IntPtr hCert0 = NetcaPKICertNewCert(pBuffer, buffer.Length);
                if (hCert0 == IntPtr.Zero) { Marshal.FreeHGlobal(pBuffer); return null; }
                Marshal.FreeHGlobal(pBuffer);

                // Only the signing key pair is looked up, on devices only.
                IntPtr hKeyPair = NetcaPKICertGetCertKeyPair(hCert0, NETCA_PKI_SEARCH_KEYPAIR_FLAG_DEVICE, NETCA_PKI_CERT_PURPOSE_SIGN, null);

                // The certificate handle is freed as soon as the lookup returns; the key pair
                // handle is used on its own afterwards.
                NetcaPKICertFreeCert(hCert0);

                // When no device holds a key pair for this certificate, the result is null, not an
                // exception.
                if (hKeyPair == IntPtr.Zero)
                {
                    return null;
                }

                int Algo;

                // The algorithm is chosen from the certificate's signature OID; the hash bytes are
                // passed as given, with no check of their length.
                bool bSM2Cert = IsSM2Cert(cert);
                if (bSM2Cert)
                {
                    Algo = 25;//常量SGD_SM2-3-SM2的签名值
                }
                else
                {
                    Algo = 4;//常量SHA1_RSA-SHA1-RSA签名值
                }

                IntPtr pSig = IntPtr.Zero;
                int sigLen = 0;
                // The param argument is null; on success pSig holds sigLen bytes that the library
                // owns until NetcaPKICryptoFreeMemory.
                int nRet = NetcaPKICryptoSignHash(hKeyPair, Algo, null, hash, hash.Length, out pSig, out sigLen);
                NetcaPKICryptoFreeKeypair(hKeyPair);
                if (nRet != NETCA_PKI_SUCCESS)
                {
                    return null;
                }

                // sigLen sizes the managed copy, and the native signature buffer is released right
                // after copying.
                byte[] sig = new byte[sigLen];
                Marshal.Copy(pSig, sig, 0, sigLen);
                NetcaPKICryptoFreeMemory(pSig);

                Utilities vBase64 = new UtilitiesClass();
                return vBase64.Base64Encode(sig, ENCODE_POLICY.BASE64_ENCODE_POLICE_NULL);
            }
            catch (Exception ex)
            {
                // Any exception, such as a null hash at hash.Length, is logged under "signHash"
                // and then rethrown.
                NetCALogger.Log("signHash", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Same flow as signHash, but it starts from a library Certificate: its NETCA-format string
        /// becomes bytes through the system default code page, and SM2 is detected with Match
        /// instead of the OID.
        /// </summary>
        public string signHash2(Certificate cert, byte[] hash)
        {
            try
            {

                byte[] buffer = Encoding.Default.GetBytes((string)cert.Encode(ENCODE_FORMAT.ENCODE_FORMAT_NETCA));
                // Building an X509Certificate2 from these bytes throws if they don't parse as a
                // certificate, and that exception goes through the catch below.
                X509Certificate2 sscert = new X509Certificate2(buffer);
                IntPtr pBuffer = Marshal.AllocHGlobal(buffer.Length);
                if (pBuffer == IntPtr.Zero) { return null; }
                Marshal.Copy(buffer, 0, pBuffer, buffer.Length);
                IntPtr hCert0 = NetcaPKICertNewCert(pBuffer, buffer.Length);
                if (hCert0 == IntPtr.Zero) { Marshal.FreeHGlobal(pBuffer); return null; }
                Marshal.FreeHGlobal(pBuffer);

                // Key lookup, signing and cleanup follow signHash step for step.
                IntPtr hKeyPair = NetcaPKICertGetCertKeyPair(hCert0, NETCA_PKI_SEARCH_KEYPAIR_FLAG_DEVICE, NETCA_PKI_CERT_PURPOSE_SIGN, null);

                NetcaPKICertFreeCert(hCert0);

                if (hKeyPair == IntPtr.Zero)
                {
                    return null;
                }

                int Algo;
                // Match returns 1 when the certificate's algorithm is SM2.
                if (cert.Match("Algorithm='SM2'") == 1)
                {
                    Algo = 25;//常量SGD_SM2-3-SM2的签名值
                }
                else
                {
                    Algo = 4;//常量SHA1_RSA-SHA1-RSA签名值
                }



                IntPtr pSig = IntPtr.Zero;
                int sigLen = 0;
                int nRet = NetcaPKICryptoSignHash(hKeyPair, Algo, null, hash, hash.Length, out pSig, out sigLen);
                NetcaPKICryptoFreeKeypair(hKeyPair);
                if (nRet != NETCA_PKI_SUCCESS)
                {
                    return null;
                }

                byte[] sig = new byte[sigLen];
                Marshal.Copy(pSig, sig, 0, sigLen);
                NetcaPKICryptoFreeMemory(pSig);

                Utilities vBase64 = new UtilitiesClass();
                return vBase64.Base64Encode(sig, ENCODE_POLICY.BASE64_ENCODE_POLICE_NULL);
            }
            catch (Exception ex)
            {
                // Logged with the same "signHash" label as signHash, so the log entry doesn't show
                // which of the two methods failed.
                NetCALogger.Log("signHash", ex);
                throw ex;
            }
        }
    }
}
