public class ResourceString
{
   public string title_device_connection;
   public string connection_usb_mode;
   public string connection_wifi_mode;
   public string connecting;
   public string connection_wait_device;
   public string connection_successful;

   public string title_calibration;
   public string calibration_start;
   public string calibrating;
   public string calibration_finish;

   public string title_motion_capture;
   public string motion_capture_des_1;
   public string motion_capture_des_2;
   public string motion_capture_des_3;
   public string initializing;

   public string accuracy;
   public string good;
   public string poor;
   public string bad;

   public string title_error;
   public string error_msg_1;
   public string error_msg_2;

   public string[] position;

   public string button_back;
   public string button_next;
   public string button_finish;
   public string button_retry;
   public string button_ok;
   
   // Error FM
   public string error_no_device;
   public string disconnect;
   public string error_connect_fail;

   public string error_connect_fail_code_2;
   public string error_connect_wifi_fail;
   
}
