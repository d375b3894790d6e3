/*
 * Runs one console sequence against NetCACom: it stops with a printed message and a key wait when
 * IsNetCAInstall or StartYSTSerice returns false, otherwise mounts certificates, takes the
 * selected one, reads its seal data and requests a signature value. The seal and signature results
 * are not used further.
 */
using Weltano;
using NetcaPkiLib;
using System;
using System.Security.Cryptography.X509Certificates;


namespace BriroTor
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                NetCACom com = new NetCACom();
                if (!com.IsNetCAInstall())
                {
                    Console.WriteLine("驱动未安装");
                    Console.ReadKey();
                    return;
                }
                if (!com.StartYSTSerice())
                {
                    Console.WriteLine("粤商通服务启动失败");
                    Console.ReadKey();
                    return;
                }
                com.MountAllYSTCerts();
                X509Certificate2 cert = com.SelectCert();
                var seals = com.GetSealData(cert, "");

                // The signature is requested over a fixed 32-byte buffer.
                byte[] bHashValue = new byte[32];
                string strSignValue = com.GetSignValue(cert, bHashValue);
            }
            catch (Exception exp)
            {
                // Any exception from the steps above ends the program here with only its message
                // printed.
                Console.WriteLine(exp.Message);
            }
        }
    }
}
