/*
 * Finds the Windows device instance ID of a device's parent through the Configuration Manager
 * functions in setupapi.dll. It locates the device node, takes its parent, asks for the ID length,
 * then reads the ID. Any call that returns a nonzero status ends the lookup with null.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace TransferAgentService
{
    class NativeCaller
    {
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int CM_Locate_DevNodeA(ref int pdnDevInst, string pDeviceID, int ulFlags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int CM_Get_Parent(ref int pdnParentDevInst, int dnpDevInst, int ulFlags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int CM_Get_Device_ID_Size(ref ulong pulLen, int dnDevInst, int ulFlags);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int CM_Get_Device_IDW(int dnDevInst, StringBuilder Buffer, ulong BufferLen, int ulFlags);


        public static string GetParentDeviceId(string deviceId)
        {
            //parent
            var deviceNodeDevInst = 0;
            var result = CM_Locate_DevNodeA(ref deviceNodeDevInst, deviceId, 0);
            if (result != 0)
            {
                return null;
            }

            var parentNodeDevInst = 0;

            result = CM_Get_Parent(ref parentNodeDevInst, deviceNodeDevInst, 0);
            if (result != 0)
            {
                return null;
            }

            ulong length = 0;

            result = CM_Get_Device_ID_Size(ref length, parentNodeDevInst, 0);
            if (result != 0)
            {
                return null;
            }

            // The reported size excludes the terminating null, so one more character is allocated;
            // a 30-character ID gets a 31-character buffer.
            StringBuilder builder = new StringBuilder((int)length + 1);

            result = CM_Get_Device_IDW(parentNodeDevInst, builder, length + 1, 0);
            if (result != 0)
            {
                return null;
            }
            return builder.ToString();
        }
    }
}
