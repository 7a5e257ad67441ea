/*
 * Collects the numeric constants the library shares: a signature and a marker value, byte sizes
 * for each packet kind, a port number, ADC shift amounts, a calibration flag, a measurement time,
 * and cMACH3_ identifiers for notifications, DROs, LEDs and a button, plus three mode values. Of
 * these, THCCalTable and THCCalibrationData use cFlagCalExtended.
 */
namespace ZennoRix.THC
{
    public static class THCConstants
    {
        public const int cMinCYDEZOPlugVerStable = 10;

        public const int cMinCYDEZOPlugVerTest = 1622;

        public const uint cTHCSignature = 1464021574u;

        /// <summary>
        /// 4294967295 is the largest uint value, with every bit set, so it could not be declared as
        /// an int constant.
        /// </summary>
        public const uint cCalibrationDataMarker = 4294967295u;

        public const int cDiscoverPackSize = 8;

        public const int cBootloaderPackSize = 12;

        public const int cCalibrationGetPackSize = 8;

        public const int cCalibrationPackSize = 12;

        public const int cControlPackSize = 16;

        public const int cSubscribePackSize = 16;

        public const int cChangeIPPackSize = 24;

        public const int cIdentPackSize = 24;

        public const int cVoltagePackSize = 20;

        public const int cMeasurementPackSize = 20;

        public const int cADCPort = 32453;

        public const int cTHCADCVoltSift = 16;

        public const int cTHCADCVoltSift_old = 4;

        public const int cArcOkUnused = 65535;

        /// <summary>
        /// THCCalTable writes this bit as its flags word, and THCCalibrationData tests it with
        /// &amp;. When the bit is set, each calibration entry takes 8 bytes instead of 4. No other
        /// flag bit is read there.
        /// </summary>
        public const int cFlagCalExtended = 1;

        public const int cTHCMeasureTimeMS = 30;

        public const int cMACH3_NotifyIDPlasmaProcess = 23456;

        public const int cMACH3_NotifyIDPlasmaProcessSaveAsNew = 23457;

        public const int cMACH3_NotifyIDPlasmaProcessSave = 23458;

        public const int cMACH3_NotifyIDPlasmaProcessRevert = 23459;

        public const int cMACH3_DRO_THC_Min_vel = 82;

        public const int cMACH3_LED_THC_Antidive = 70;

        public const int cMACH3_LED_THC_Enable = 24;

        public const int cMACH3_LED_XY_Rotated = 108;

        public const int cMACH3_LED_GCode_Exec = 804;

        public const int cMACH3_BUT_THCEnable = 123;

        public const int cMACH3_DRO_THCMax = 27;

        public const int cMACH3_DRO_THCMin = 65;

        public const int cMACH3_LED_XYRot_FirstPoint_Set = 1111;

        public const int cMACH3_LED_XYRot_SecondPoint_Set = 1112;

        /// <summary>
        /// LED and DRO numbers overlap: 1326, 1328 and 1329 each name both an LED and a DRO, and
        /// 1327 is shared by cMACH3_THC_ONLINE and the plunge-feed DRO, so a number must stay
        /// paired with its kind.
        /// </summary>
        public const int cMACH3_LED_ARC_OK_USED = 1326;

        public const int cMACH3_THC_ONLINE = 1327;

        public const int cMACH3_LED_ARC_OK = 1328;

        public const int cMACH3_LED_THC_axis_a_rotate = 1329;

        public const int cMACH3_DRO_THC_XYRot_angle = 1110;

        public const int cMACH3_DRO_THC_Tip_height = 1326;

        public const int cMACH3_DRO_THC_plunge_feed = 1327;

        public const int cMACH3_DRO_THC_pierce_height = 1328;

        public const int cMACH3_DRO_THC_pierce_delay = 1329;

        public const int cMACH3_DRO_THC_cutting_height = 1330;

        public const int cMACH3_DRO_THC_cutting_feed = 1331;

        public const int cMACH3_DRO_THC_voltage_setup = 1332;

        public const int cMACH3_DRO_THC_voltage_curr = 1333;

        public const int cMACH3_DRO_THC_arc_ok_delay = 1334;

        public const int cMACH3_DRO_THC_mm_v = 1335;

        public const int cMACH3_DRO_THC_voltage_max = 1336;

        public const int cMACH3_DRO_THC_moving_height = 1337;

        public const int cMACH3_DRO_THC_divider = 1338;

        public const int cMACH3_DRO_THC_pierce_distance = 1339;

        public const int cMACH3_DRO_THC_pierce_pos_x = 1340;

        public const int cMACH3_DRO_THC_pierce_pos_y = 1341;

        public const int cMACH3_DRO_THC_ip = 1342;

        public const int cMACH3_DRO_THC_plugin_ver = 1343;

        public const int cMACH3_DRO_CYDEZO_plugin_ver = 1344;

        public const int cMACH3_DRO_THC_PID_Kd = 1345;

        public const int cMACH3_DRO_THC_PID_Ki = 1346;

        public const int cMACH3_DRO_THC_reg_feedrate_max = 1347;

        public const int cMACH3_DRO_THC_jump_pierce_mm = 1348;

        public const int cMACH3_DRO_THC_reg_limit_min = 1349;

        /// <summary>
        /// The three cMACH3_Mode_ constants below are plain values 0 to 2, not identifiers, so they
        /// overlap freely with other constants.
        /// </summary>
        public const int cMACH3_DRO_THC_mode = 1351;

        public const int cMACH3_Mode_Plasma = 0;

        public const int cMACH3_Mode_OxyFuelControlledZ = 1;

        public const int cMACH3_Mode_OxyFuelExternalZ = 2;

        public const int cMACH3_DRO_THC_preheat_time = 1352;

        /// <summary>
        /// This group is out of order: 1355 is declared before 1353 and 1354, and 1352 and 1353 are
        /// reused by the two LEDs at the end.
        /// </summary>
        public const int cMACH3_DRO_THC_preheat_height = 1355;

        public const int cMACH3_DRO_THC_reg_lower_limit = 1353;

        public const int cMACH3_DRO_THC_reg_upper_limit = 1354;

        public const int cMACH3_LED_THC_Preheat_Enabled = 1352;

        public const int cMACH3_LED_THC_Regulation_Enabled = 1353;
    }
}
