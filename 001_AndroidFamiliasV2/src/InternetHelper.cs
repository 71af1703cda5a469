/*
 * Reports whether the device has a connected Wi-Fi or mobile network, using the
 * ConnectivityManager's NetworkInfo for each type.
 */
using System;
using Android.Content;
using Android.Net;


namespace AndroidFamiliasV2
{
    public class InternetHelper
    {

        public static Boolean checkInternet(Context context)
        {


            try
            {
                ConnectivityManager connManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
                NetworkInfo wifi = connManager.GetNetworkInfo(ConnectivityType.Wifi);
                NetworkInfo mobile = connManager.GetNetworkInfo(ConnectivityType.Mobile);
                // Any exception, such as a null NetworkInfo for a type the device lacks, falls
                // through to false.
                if (wifi.IsConnected || mobile.IsConnected)
                {
                    return true;
                }

            }
            catch (System.Exception)
            {
             
            }
            return false;

        }

     
    }
}
