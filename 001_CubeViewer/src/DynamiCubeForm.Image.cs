using System;
using CubeViewer.util;

namespace CubeViewer
{
    public partial class DynamiCubeForm
    {
        /// <summary>
        /// First use of the picture functions in this process: a configured server that cannot be
        /// reached switches them off, in memory and in the config.
        /// </summary>
        private void SetPic()
        {
            if (!isFirstCheckimg || serverAddr == null)
            {
                return;
            }
            isFirstCheckimg = false;
            string[] ipPortArray = serverAddr.Split(':');
            if (!InternetUtil.IsHostAlive(ipPortArray[0], ipPortArray.Length > 1 ? int.Parse(ipPortArray[1]) : 80, 1000))
            {
                imageEnable = false;
                SetConfig("imageEnable", "false");
            }
        }

        /// <summary>
        /// After the user moves a field to another axis the data fields go back to the report's
        /// fact order. A .cub file has no report tables to read it from.
        /// </summary>
        private void axDCube1_Pivot(object sender, EventArgs e)
        {
            if (ad_cxtab_sql != null && !System.IO.Path.GetExtension(filePath).ToLower().Equals(".cub"))
            {
                organizeFactPositions();
                CloseDB();
            }
        }
    }
}
