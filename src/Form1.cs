/*
 * Adjusts GPU clocks and fan behaviour depending on which stress-test programs are running, with
 * the board choice taken from a registry value. The constructor initializes the native GPU
 * library. Started with the argument "STOP", it restores defaults through StopSolution and exits;
 * with any other argument it applies RunSolution. RunSolution samples running processes via
 * SetAPPStatus, then calls SetGPUOC_On, SetLockFreq and SetFanMax according to the solution
 * number. Fan requests are written as event-log entries, not sent to the GPU library. Only
 * solution 2 keeps the hidden form alive, re-running RunSolution from timer1 every 3000 ms; for
 * every other solution Form1_Load ends the process.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.IO.Ports;
using Microsoft.Win32;


namespace nbc
{
    public partial class Form1 : Form
    {
        //is need to lock Frequency
        bool islock = false;
        bool ICCevent = false;
        int SSID = 0;
        int solution = 0;
        /// <summary>
        /// Bit mask of running programs kept by SetAPPStatus: bit 0 FurMark, bit 1 PRIME95, bit 2
        /// AIDA64.
        /// </summary>
        int APPStatus = 0;
        /// <summary>
        /// Result of InitGPU_API; any nonzero value makes SetGPUOC_On and SetLockFreq return
        /// without calling the native library.
        /// </summary>
        int iReturn = 0;
        /// <summary>
        /// Per-program flags refreshed by SetAPPStatus at the start of each RunSolution call.
        /// </summary>
        bool AP_FurMark = false;
        bool AP_PRIME95 = false;
        bool AP_AIDA64 = false;
        System.Windows.Forms.Timer check_underClock = new System.Windows.Forms.Timer();
        /// <summary>
        /// Entry points of the native NVGPU_DLL.dll; the calls made in this class pass GPU index 0
        /// or 1.
        /// </summary>
        [DllImport("NVGPU_DLL.dll")]
        public static extern int InitGPU_API();
        [DllImport("NVGPU_DLL.dll")]
        public static extern int Set_GPU_OVERCLOCK(bool E_Over, int OC_GPU, int OC_M, int OC_V);
        [DllImport("NVGPU_DLL.dll")]
        public static extern int Set_CoreOC(int index, int offset);
        [DllImport("NVGPU_DLL.dll")]
        public static extern int Set_MEMOC(int index, int offset);
        [DllImport("NVGPU_DLL.dll")]
        public static extern void CloseGPU_API();
        [DllImport("NVGPU_DLL.dll")]
        public static extern int Get_GPU_Overclock_range();
        [DllImport("NVGPU_DLL.dll")]
        public static extern int Get_GPU_Overclock_Max();
        [DllImport("NVGPU_DLL.dll")]
        public static extern int Set_GPU_Number(int number);
        [DllImport("NVGPU_DLL.dll")]
        public static extern int Set_VFOffset(int number, int vfPointIdx, int freqOffsetkHz);
        [DllImport("NVGPU_DLL.dll")]
        public static extern int Set_ManualMode(int number);
        [DllImport("NVGPU_DLL.dll")]
        public static extern int Set_LinearMode(int number);
        [DllImport("NVGPU_DLL.dll")]
        public static extern IntPtr Get_VFPointFile(string file_path);
        [DllImport("NVGPU_DLL.dll")]
        public static extern int Get_GPU_TotalNumber();
        [DllImport("NVGPU_DLL.dll")]
        public static extern void Lock_Pstate(int number, int pstateV);
        [DllImport("NVGPU_DLL.dll")]
        public static extern void Lock_Frequency(int GPUindex, int freqkHz);
        [DllImport("NVGPU_DLL.dll")]
        public static extern void Lock_Frequency_MEM(int GPUindex, int freqkHz);
		
		[DllImport("kernel32")]
        //設定value
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        //取得value
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retStr, int bufferSize, string filePath);


        /// <summary>
        /// Two static event logs: outlog records start, stop and initialization failures, and inLog
        /// receives the "w_arg121^" entries written by SetAPPStatus and SetFanMax.
        /// </summary>
        static EventLog outlog = new EventLog();
        static EventLog inLog = new EventLog();
        public Form1(string arg)
        {
            InitializeComponent();

            outlog.Source = "PowerBIOSServer_Out";
            outlog.Log = "OutLog";

            inLog.Source = "PowerBiosServerSource";
            inLog.Log = "PowerBiosServerLog";
            // Initialization runs before any other native call, and its result gates every later
            // GPU change through iReturn.
            iReturn = InitGPU_API();

            // 確認是否初始化成功
            if (iReturn != 0)
            {
                outlog.WriteEntry("nbc_InitGPUAPI_Faill=" + iReturn.ToString());
            }
            
            // With "STOP" the defaults are restored and the process exits here, before the form is
            // ever loaded; any other argument, null included, applies the current solution.
            if (arg == "STOP")
            {
                StopSolution(Get_solution_number());
                outlog.WriteEntry("NBC STOP");
                Environment.Exit(0);
            }
            else {
                outlog.WriteEntry("NBC START");
                RunSolution(Get_solution_number());
            }
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Hides the window at once; the designer also sets it to Minimized and keeps it out of
            // the taskbar.
            this.Hide();
            
            // Only solution 2 re-checks through timer1; for every other solution RunSolution
            // already ran in the constructor, so the process ends here.
            if (Get_solution_number()!=2)
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Reads "pci_id" from HKCU\Software\hotkey, caches it in SSID and maps it to a solution
        /// number. A missing value yields the default "0", and a missing key makes GetValue return
        /// null, which Convert.ToInt32 turns into 0; both reach the default case. Non-numeric text
        /// throws FormatException.
        /// </summary>
        private int Get_solution_number()
        {
            SSID = Convert.ToInt32(Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "pci_id", "0"));
            switch (SSID)
            {
                case 25680:
                    return 1;
                case 29956:
                case 29957:
                case 29958:
                case 29954:
                case 29955:
                case 29959:
                    return 3;
                // Second group of ids that maps to the same solution 3.
                case 30470:
                case 30469:
                case 30466:
                case 30472:
                case 30467:
                case 30468:
                case 30471:
                    return 3;
                case 34058:
                    return 2;
                default:
                    
                    return 0;
            }
        }
        /// <summary>
        /// Applies the current solution once per call, running SetAPPStatus first so the AP_ flags
        /// reflect the processes running right now. Every case triggers on FurMark together with
        /// PRIME95 or AIDA64; FurMark alone, or the other two without FurMark, counts as no load.
        /// </summary>
        private void RunSolution(int number)
        {
            
            SetAPPStatus();
            switch (number)
            {
                case 1:
                    // Solution 1 changes clocks only, never the fan: under load it removes the
                    // core offset and locks the core at 1250 with memory unlocked; otherwise it
                    // restores the offset and releases both locks.
                    if (AP_FurMark && AP_PRIME95 || AP_FurMark && AP_AIDA64)
                    {
                        SetGPUOC_On(false);
                        SetLockFreq(1250, 0);
                    }
                    else
                    {
                        SetGPUOC_On(true);
                        SetLockFreq(0, 0);
                    }
                    break;
                case 2:
                    if (AP_FurMark &&  AP_PRIME95 || AP_FurMark &&  AP_AIDA64)
                    {
                        // Solution 2 acts only on a change of state, using islock from the last
                        // SetLockFreq, so repeated timer ticks under the same load do not resend
                        // the lock and fan requests.
                        if (islock == false)
                        {
                            SetLockFreq(1250, 0);
                            SetFanMax(true);
                        }
                    }
                    else if (islock == true)
                    {
                            SetLockFreq(0, 0);
                            SetFanMax(false);
                    }
                    // Restarting timer1 here pairs with the Stop in timer1_Tick_1, giving one
                    // re-check 3000 ms after each pass.
                    timer1.Start();
                    break;
                case 3:
                    // Solution 3 has no islock check, so it sends every request on each call;
                    // under load it also locks memory at 400.
                    if (AP_FurMark &&  AP_PRIME95 || AP_FurMark && AP_AIDA64)
                    {
                        SetGPUOC_On(false);
                        SetLockFreq(1650, 400);
                        SetFanMax(true);
                    }
                    else {
                        //restore the value while close app
                        SetGPUOC_On(true);
                        SetLockFreq(0, 0);
                        SetFanMax(false);
                    }
                    break;
                default:
                    break;
            }
            return;
        }

        /// <summary>
        /// Restores defaults for the given solution; unlike RunSolution it ignores running
        /// processes. Solution 0, an unknown id, still restores the core offset.
        /// </summary>
        private void StopSolution(int number)
        {
            switch (number)
            {
                case 1:
                    SetGPUOC_On(true);
                    SetLockFreq(0, 0);
                    break;
                case 2:
                    SetLockFreq(0, 0);
                    SetFanMax(false);
                    break;
                case 3:
                    SetGPUOC_On(true);
                    SetLockFreq(0, 0);
                    SetFanMax(false);
                    break;
                default:
                    SetGPUOC_On(true);
                    break;
            }
            return;
        }
        /// <summary>
        /// With ON, the user's core offset from GPUOC_Freq is restored only when GPUOC_Status is
        /// nonzero; with status 0 nothing is sent. With OFF, the offset is set to 0. Only GPU 0 is
        /// changed.
        /// </summary>
        private void SetGPUOC_On(bool ON)
        {
            if (iReturn != 0)
                return;
            if (ON == true)
            {
                if (GPUOC_Status != 0)
                    Set_CoreOC(0, GPUOC_Freq);
            }
            else
            {
                Set_CoreOC(0, 0);
            }
        }
        /// <summary>
        /// Locks core and memory on GPU 0, and also on GPU 1 when more than one GPU is reported.
        /// The code treats (0, 0) as the released state: islock ends false only then, so (1650,
        /// 400) and (0, 400) both leave it true. If initialization failed, islock is left
        /// unchanged.
        /// </summary>
        private void SetLockFreq(int CORE, int VRAM)
        {
            if (iReturn != 0)
                return;
            Lock_Frequency(0, CORE);
            Lock_Frequency_MEM(0, VRAM);
            if (Get_GPU_TotalNumber() > 1)
            {
                Lock_Frequency(1, CORE);
                Lock_Frequency_MEM(1, VRAM);
            }
            if (CORE != 0 || VRAM != 0)
                islock = true;
            else
                islock = false;
        }
        /// <summary>
        /// Writes fan requests to inLog as "w_arg121^" plus a decimal number. When Max is true, one
        /// fixed value is written and the method returns. Otherwise the registry FanSpeed decides:
        /// 0 and 4 write a fixed value, 2 and 3 build one from further registry settings, and any
        /// other value writes nothing.
        /// </summary>
        private void SetFanMax(bool Max)
        {
            int iGpuFanPwm =0;
            if (Max == true) {
                inLog.WriteEntry("w_arg121^" + String.Format("{0}", 0x1000001));
                return;
                }
            if (FanSpeed == 0)
            {
                inLog.WriteEntry("w_arg121^" + String.Format("{0}", 0x1000000));
                return;
            }
            else if (FanSpeed == 2)
            {
                inLog.WriteEntry("w_arg121^" + String.Format("{0}", 0x1000002));
                // Scales the percentage GPUFanOffset to 0–255. For example, 50 gives 255 × 0.5 =
                // 127.5, which Math.Round's default round-to-even makes 128. The next line ORs
                // fixed high bits onto that result.
                iGpuFanPwm = (int)Math.Round(255 * (GPUFanOffset / 100.0), 0);
                iGpuFanPwm = iGpuFanPwm | 234881024;
                inLog.WriteEntry("w_arg121^" + iGpuFanPwm.ToString());
                
            }
            else if (FanSpeed == 3)
            {
                // Packs FanFullSpeed into bits 16–23, FanStop into bits 8–15 and FanStart into
                // bits 0–7. For example, 100, 30 and 40 give 6553600 + 7680 + 40 = 6561320.
                iGpuFanPwm = (FanFullSpeed << 16) + (FanStop << 8) + FanStart;
                iGpuFanPwm = iGpuFanPwm | 117440512;//TurnOnOff fan(bit26), FanControlMode(bit 25), FanIdx(bit24)
                inLog.WriteEntry("w_arg121^" + iGpuFanPwm.ToString());
            }
            else if (FanSpeed == 4)
            {
                inLog.WriteEntry("w_arg121^" + String.Format("{0}", 0x1000003));
                
            }
        }

        /// <summary>
        /// Returns 1 if at least one process with this name is running and 0 otherwise; the loop
        /// returns on its first pass, so it only tests for a non-empty array. GetProcessesByName
        /// takes the name without ".exe".
        /// </summary>
        private int check_app(string procName)
        {
            Process[] processes = Process.GetProcessesByName(procName);

            for (int i = 0; i < processes.Length; i++)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Builds a 3-bit mask: FurMark and AIDA64 running give 1 | (0 &lt;&lt; 1) | (1 &lt;&lt; 2)
        /// = 5. APPStatus keeps the bare mask. The logged copy has fixed high bits ORed in, which
        /// leave bits 0–2 untouched, so the flag tests below still read the right bits.
        /// </summary>
        private void SetAPPStatus()
        {
            int appstatus = 0;
            appstatus = check_app("FurMark");
            appstatus = appstatus | (check_app("PRIME95") << 1);
            appstatus = appstatus | (check_app("AIDA64") << 2);
            APPStatus = appstatus;
            appstatus |= 0x17000000;
            inLog.WriteEntry("w_arg121^" + appstatus.ToString());
            if ((appstatus & 0x01) == 1)
                AP_FurMark = true; else AP_FurMark = false;
            if (((appstatus >> 1) & 0x01) == 1)
                AP_PRIME95 = true; else AP_PRIME95 = false;
            if (((appstatus >> 2) & 0x01) == 1)
                AP_AIDA64 = true; else AP_AIDA64 = false;
        }

        /// <summary>
        /// Nothing is restored on close; restoring happens only through the "STOP" argument.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            
        }

        /// <summary>
        /// Registry-backed setting under HKCU\Software\hotkey, read fresh on every access. A
        /// missing value reads as "0" and an empty string is mapped to "0". Convert.ToInt16 then
        /// accepts only -32768 to 32767 and throws on non-numeric text. The setter stores the
        /// number as a string.
        /// </summary>
        public int GPUOC_Freq
        {
            get
            {
                
                String get_string = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Freq", "0").ToString();
                if (get_string == "")
                    get_string = "0";
                return Convert.ToInt16(get_string);
            }
            set
            {
                
                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Freq", value.ToString());
            }
        }
        public int GPUOC2_Freq
        {
            get
            {

                String get_string = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Freq", "0").ToString();
                if (get_string == "")
                    get_string = "0";
                return Convert.ToInt16(get_string);
            }
            set
            {

                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Freq", value.ToString());
            }
        }
        public int GPUMOC_Freq
        {
            get
            {

                String get_string = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUMOC_Freq", "0").ToString();
                if (get_string == "")
                    get_string = "0";
                return Convert.ToInt16(get_string);
            }
            set
            {

                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUMOC_Freq", value.ToString());
            }
        }
        public int GPUMOC2_Freq
        {
            get
            {

                String get_string = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUMOC2_Freq", "0").ToString();
                if (get_string == "")
                    get_string = "0";
                return Convert.ToInt16(get_string);
            }
            set
            {

                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUMOC2_Freq", value.ToString());
            }
        }

        public int GPUOC_Status
        {
            get
            {

                // Unlike the other getters, this one uses Convert.ToString, which turns a null
                // from GetValue (missing key) into an empty string that the next check maps to 0.
                String get_string = Convert.ToString(Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Status", "0"));
                if (get_string == "")
                    get_string = "0";
                return Convert.ToInt16(get_string);
            }
            set
            {

                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Status", value.ToString());
            }
        }
        public int GPUOC2_Status
        {
            get
            {

                String get_string = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Status", "0").ToString();
                if (get_string == "")
                    get_string = "0";
                return Convert.ToInt16(get_string);
            }
            set
            {

                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Status", value.ToString());
            }
        }
        /// <summary>
        /// Percentage read by SetFanMax when FanSpeed is 2.
        /// </summary>
        public int GPUFanOffset
        {
            get
            {

                String get_string = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUFanOffset", "0").ToString();
                if (get_string == "")
                    get_string = "0";
                return Convert.ToInt16(get_string);
            }
            set
            {

                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUFanOffset", value.ToString());
            }
        }
        /// <summary>
        /// Mode selector for SetFanMax: 0, 2, 3 and 4 produce entries, and other values produce
        /// none.
        /// </summary>
        public int FanSpeed
        {
            get
            {

                String get_string = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FanSpeed", "0").ToString();
                if (get_string == "")
                    get_string = "0";
                return Convert.ToInt16(get_string);
            }
            set
            {

                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FanSpeed", value.ToString());
            }
        }
        /// <summary>
        /// FanFullSpeed, FanStop and FanStart are packed into one value by SetFanMax when FanSpeed
        /// is 3.
        /// </summary>
        public int FanFullSpeed
        {
            get
            {

                String get_string = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FanFullSpeed", "0").ToString();
                if (get_string == "")
                    get_string = "0";
                return Convert.ToInt16(get_string);
            }
            set
            {

                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FanFullSpeed", value.ToString());
            }
        }
        public int FanStop
        {
            get
            {

                String get_string = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FanStop", "0").ToString();
                if (get_string == "")
                    get_string = "0";
                return Convert.ToInt16(get_string);
            }
            set
            {

                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FanStop", value.ToString());
            }
        }
        public int FanStart
        {
            get
            {

                String get_string = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FanStart", "0").ToString();
                if (get_string == "")
                    get_string = "0";
                return Convert.ToInt16(get_string);
            }
            set
            {

                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FanStart", value.ToString());
            }
        }

        /// <summary>
        /// Stops timer1 before re-running, so the next 3000 ms interval counts from the end of
        /// RunSolution, which restarts it for solution 2. If the registry now maps to another
        /// solution, the timer stays stopped while the process keeps running hidden.
        /// </summary>
        private void timer1_Tick_1(object sender, EventArgs e)
        {
            timer1.Stop();
            RunSolution(Get_solution_number());
        }

    }
}
