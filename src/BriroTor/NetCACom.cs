/*
 * Reads seals and signs hashes with certificates from NETCA signing devices and YST cloud keys.
 * The expected order is MountAllYSTCerts, which mounts the cloud keys and clears both caches, then
 * SelectCert, then GetSealData or GetSignValue with the X509Certificate2 that SelectCert returned.
 * SelectCert picks a signing certificate and caches its library object by serial number. dictCert
 * links the two certificate forms, so a seal lookup works only for a certificate SelectCert has
 * cached since the last mount. StartYSTSerice launches the local key process when it isn't
 * running.
 */
using Microsoft.Win32;
using Weltano;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using NetcaPkiLib;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;

namespace BriroTor
{
    [ Guid("D629FA15-1EA7-412A-849B-F3718A509858") ]
    public class NetCACom
    {
        /// <summary>
        /// Library certificate objects keyed by serial number string; SelectCert fills it,
        /// GetSealData reads it and MountAllYSTCerts empties it.
        /// </summary>
        Dictionary<string, Certificate> dictCert = new Dictionary<string, Certificate>();
        /// <summary>
        /// Seal bytes per seal type from the latest GetSealData call; the field is shared and reset
        /// at the start of each call and on every mount.
        /// </summary>
        Dictionary<int, List<byte[]>> m_sealInfo = new Dictionary<int, List<byte[]>>();
        /// <summary>
        /// True only when both the NETCA crypto library and the YST side report installed; either
        /// one missing gives false.
        /// </summary>
        public bool IsNetCAInstall()
        {
            if (!NetcaInterop.IsNetcaInstalled() || !WeltanoYSTInterop.IsYSTInstalled())
            {
                return false;
            }

            return true;
        }

        public void MountAllYSTCerts()
        {
            try
            {
                // Because both caches are emptied here, a certificate picked before a remount must
                // be selected again before GetSealData finds it.
                dictCert.Clear();
                m_sealInfo.Clear();
                // Fixed JSON login parameter passed unchanged to the cloud-key mount.
                string strLoginParam = "{\"accessTokenType\":2,\"bussinessSystemInfo\":\"YST_TEST_0001\"}";
                WeltanoYSTInterop.Get().MountAllCloudKeyWithNoLogin(strLoginParam);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Set by SelectCert when the picked certificate uses SM2.
        /// </summary>
        bool bSM2Cert;

        public X509Certificate2 SelectCert()
        {
            try
            {
                string szDeviceName = "Device";
                string szMatchCondition = "InValidity='True' && CertType='Signature'&&(DeviceType='71'||DeviceType='59')";
                Certificate cert = new CertificateClass();
                // Select applies the filter to certificates under the device name, and the chosen
                // one is DER-encoded so that a .NET X509Certificate2 can be built from the same
                // certificate.
                cert.Select(szDeviceName, szMatchCondition);
                byte[] certDer = (byte[])cert.Encode(ENCODE_FORMAT.ENCODE_FORMAT_DER);
                // Match returns 1 when the certificate's algorithm is SM2; any other result leaves
                // bSM2Cert as it was.
                if (cert.Match("Algorithm='SM2'") == 1)
                {
                    bSM2Cert = true;
                }
                X509Certificate2 x509cert = new X509Certificate2(certDer);

                // The indexer replaces an earlier pick of the same serial, so the same certificate
                // can be picked again without a remount in between.
                dictCert[cert.SerialNumber] = cert;

                return x509cert;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public List<byte[]> GetSealData(X509Certificate2 cert2, string sealType)
        {
            List<byte[]> retData = new List<byte[]>();
            try
            {
                // The key is the X509Certificate2 serial string, so it must equal the serial
                // string SelectCert stored; an unknown certificate yields an empty list, not an
                // error.
                if (!dictCert.ContainsKey(cert2.SerialNumber))
                {
                    return retData;
                }
                m_sealInfo.Clear();
                var cert = dictCert[cert2.SerialNumber];
                if (sealType == null)
                {
                    sealType = "";
                }
                // Tokens are matched as substrings and don't exclude each other:
                // "STAFF,ORGANIZATION" fetches staff seals, then NETCA-type device seals, while
                // "OTHER" matches nothing and returns an empty list.
                if (sealType.Contains("STAFF"))
                {
                    WeltanoYSTInterop.Get().GetStaffSeal(cert, ref m_sealInfo);
                }
                if (sealType.Contains("ORGANIZATION"))
                {
                    NetcaInterop.Get().GetSealFromDevice(cert, NetcaInterop.NETCA_SEAL_TYPE_NETCA_SEAL, ref m_sealInfo);
                }
                if (sealType.Contains("ARTIFIFCIAL"))
                {
                    NetcaInterop.Get().GetSealFromDevice(cert, NetcaInterop.NETCA_SEAL_TYPE_SES_SEAL, ref m_sealInfo);
                }
                // A null or empty sealType queries all three sources in turn.
                if (sealType == "")
                {
                    WeltanoYSTInterop.Get().GetStaffSeal(cert, ref m_sealInfo);
                    NetcaInterop.Get().GetSealFromDevice(cert, NetcaInterop.NETCA_SEAL_TYPE_NETCA_SEAL, ref m_sealInfo);
                    NetcaInterop.Get().GetSealFromDevice(cert, NetcaInterop.NETCA_SEAL_TYPE_SES_SEAL, ref m_sealInfo);
                }
                if (m_sealInfo.Count == 0)
                {
                    return retData;
                }
                // Flattens every type's list into one, so the caller no longer knows which source
                // each seal came from.
                foreach (var info in m_sealInfo)
                {
                    var list = info.Value;
                    foreach (var data in list)
                    {
                        retData.Add(data);
                    }
                }
                return retData;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public string GetSignValue(X509Certificate2 cert2, byte[] hash)
        {
            try
            {
                // Returns the base64 signature, or null when the native key lookup or signing
                // fails; the catch only rethrows.
                return NetcaInterop.Get().signHash(cert2, hash);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        private bool IsTaskRuning(string taskName)
        {
            Process[] processes = Process.GetProcesses();
            //遍历所有进程，判断是否已经启动  
            for (int i = 0; i < processes.Length; i++)
            {
                // ProcessName carries no .exe extension, and == compares it case-sensitively.
                if (processes[i].ProcessName == taskName)
                {
                    //如果进程已经启动，则设置返回值为true，结束循环  
                    return true;
                }
            }
            return false;
        }

        public bool StartYSTSerice()
        {
            // 启动云服务
            try
            {
                if (IsTaskRuning("NetcaMobileKey"))
                {
                    return true;
                }
                // Enum.Parse turns the folder name into a SpecialFolder value; on a 64-bit OS the
                // 32-bit Program Files folder is searched.
                string programDir = Environment.Is64BitOperatingSystem ? "ProgramFilesX86" : "ProgramFiles";
                Environment.SpecialFolder filefolder = (Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), programDir);
                string filePath = Environment.GetFolderPath(filefolder) + @"\NETCA\NETCA_Devices\NetcaMobileKey.exe";
                if (!File.Exists(filePath))
                {
                    return false;
                }
                Process.Start(filePath);
                // Polls up to 100 times with 100 ms sleeps, so it waits about 10 seconds for the
                // process to appear before giving false.
                for (int i = 0; i < 100; i++)
                {
                    if (this.IsTaskRuning("NetcaMobileKey"))
                    {
                        return true;
                    }
                    System.Threading.Thread.Sleep(100);
                }

                return false;
            }
            catch
            {
                // Any exception, including a failed Process.Start, is reported as false.
                return false;
            }
        }
    }
}
