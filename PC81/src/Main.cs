/*
 * Runs a Windows Forms updater window that finds a device on a serial port, exchanges framed
 * commands with it and writes firmware and resource sections into its flash. A form timer drives
 * the connection check, the progress display and the reply timeout counter. Two background threads
 * run alongside it: one decodes incoming bytes through unpackFrameUsbCdc into commandHandler, and
 * the other turns the stateWriter field into outgoing frames. An update loads a .pnc file, splits
 * it into sections with validateFile, then steps updateFirmware through erase, write and CRC-check
 * stages. Each stage is started by erase, write or read and finished by commandHandler as replies
 * arrive, with shared flags such as isProcessWrite, processRWEisComplete, counterCycles and
 * waitFlagCrcValid carrying the state between the threads.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Collections.Generic;
using PC81.Properties;

namespace PC81
{
    /// <summary>
    /// The form owns the one SerialPort, the parsed sections of the loaded file and all protocol
    /// state. Most methods read and write these fields directly instead of passing values, so the
    /// order in which they are set matters more than any parameter list.
    /// </summary>
    public class Main : MetroFramework.Forms.MetroForm
    {
        /************************************************************
            USB CDC functions
        ************************************************************/
        public const byte CMD_REQ_DESCRIPTOR = 0x00;
        /// <summary>
        /// Command codes carried in the command byte of each frame. Requests and their replies pair
        /// up by value: CMD_REQ_DESCRIPTOR is answered by CMD_RESP_DESCRIPTOR and CMD_REQ_CHECK_CRC
        /// by CMD_RESP_CHECK_CRC, while erase, write and read requests share CMD_ACCEPT_ERASE,
        /// CMD_RESP_RW_PAGE and CMD_FAIL_COMPLETE as replies.
        /// </summary>
        public const byte CMD_RESP_DESCRIPTOR = 0x01;
        public const byte CMD_ERASE_BLOCK = 0x02;
        public const byte CMD_ACCEPT_ERASE = 0x03;
        public const byte CMD_FAIL_COMPLETE = 0x04;
        public const byte CMD_REQ_READ_PAGE = 0x0A;
        public const byte CMD_WRITE_PAGE = 0x0B;
        public const byte CMD_RESP_RW_PAGE = 0x0C;
        public const byte CMD_SETUP_METHOD = 0x0D;
        public const byte CMD_RUN_BOOT = 0x0E;
        public const byte CMD_REQ_KEY = 0x0F;
        public const byte CMD_RESP_KEY = 0xF1;
        public const byte CMD_REQ_CHECK_CRC = 0x10;
        public const byte CMD_RESP_CHECK_CRC = 0x11;
        public const byte CMD_WRITE_PAGE_BASIC = 0x12;
        public const byte CMD_WRITE_PAGE_PRO = 0x13;
        public const byte CMD_UNKNOWN_CMD = 0x14;
        public const byte CMD_REQ_CHECK_CRC_SEC = 0x15;
        public const byte CMD_RESP_CHECK_CRC_SEC = 0x16;

        //Методы поиска таблицы векторов
        public const byte SETUP_METHOD_B1 = 0xB1;
        /// <summary>
        /// Method identifiers of the kind usbSendCommandMethod places in the single data byte of
        /// its frame.
        /// </summary>
        public const byte SETUP_METHOD_B2 = 0xB2;
        public const byte SETUP_METHOD_NONE = 0x00;

        /// <summary>
        /// Start-of-frame byte: unpackFrameUsbCdc skips input until it sees this value, and
        /// validateFile requires it as the first byte of a .pnc file.
        /// </summary>
        public const byte SOF_PACKAGE_IDENTIFICATOR = 0x7E;
        /// <summary>
        /// Set into deviceMod by validateFile from a BASIC or PRO section; updateFirmware picks the
        /// PRO page-write command only when it receives MOD_ID_PRO.
        /// </summary>
        public const byte MOD_ID_BASIC = 0x00;
        public const byte MOD_ID_PRO = 0x01;

        /// <summary>
        /// Byte offsets of the tables inside the 8192-byte resource image that impositionResource
        /// builds. Each file section is copied whole starting at its offset, so its length decides
        /// how far it reaches; TABLE_SERVICE at 6144 also marks the page whose CRC is rewritten.
        /// </summary>
        public enum ResourceOffsets
        {
            USER_PROFILE = 0,
            PALETTE_PROFILE = 2560,
            MENU_THEMES = 3584,
            TRANSDUCERS = 4096,
            TABLE_SENSE = 4608,
            TABLE_RESERVE = 5120,
            TABLE_POWER = 5632,
            TABLE_SERVICE = 6144,
            RESERVE = 6656,
        }

        /// <summary>
        /// Device identifiers as sent in the first data byte of the descriptor reply. validateFile
        /// compares a file's DeviceId section against the received value, and waitForKeyUpdate uses
        /// the enum name in the suggested key file name.
        /// </summary>
        public enum Device_ID : byte
        {
            Неопределенный = 0x00,
            Практик_8 = 0x01,
        }

        /// <summary>
        /// The single serial port behind every frame. searchDevice reassigns its PortName for each
        /// candidate port, and timer_Tick and sendCommand treat IsOpen as the state of the link.
        /// </summary>
        SerialPort pc81 = new SerialPort();
        /// <summary>
        /// Receive frame shared by unpackFrameUsbCdc, which fills it byte by byte, and
        /// commandHandler, which reads it once the CRC byte checks out. Outgoing frames are built
        /// as fresh CommandFrame objects in each send method.
        /// </summary>
        public CommandFrame frame = new CommandFrame();

        /// <summary>
        /// Makes the next saveReadDataToFile call truncate its target file; that call clears it, so
        /// later calls append.
        /// </summary>
        bool firstOpenFile = true;

        /// <summary>
        /// Raw bytes of the chosen or downloaded .pnc file, parsed by validateFile into the
        /// sections dictionary.
        /// </summary>
        private byte[] filePnc;
        /// <summary>
        /// Byte offset into firmware or resource of the data for the next page frame. sendCommand
        /// advances it by one page after each write frame, and the failure and timeout paths step
        /// it back by one page so the same data is sent again.
        /// </summary>
        public int indexFilePnc = 0;

        /// <summary>
        /// Loop condition of both background threads. Clearing it makes receiveHandler and
        /// sendCommand leave their loops, stops the update loop at its next pass, and makes
        /// timer_Tick start a new search.
        /// </summary>
        private bool connected = false;

        /// <summary>
        /// States of unpackFrameUsbCdc in frame order: sync byte, two length bytes low first,
        /// command byte, two address bytes low first, the data bytes, then one CRC byte.
        /// </summary>
        public enum State_receiver_t
        {
            RECEIVE_SYNC,
            RECEIVE_LENGHT,
            RECEIVE_COMMAND,
            RECEIVE_ADDRESS,
            RECEIVE_DATA,
            RECEIVE_CRC,
        } public State_receiver_t state = State_receiver_t.RECEIVE_SYNC;

        /// <summary>
        /// One-slot request box between the UI side, commandHandler and sendCommand. Setting it
        /// asks for one frame; sendCommand resets it to WRITE_NONE when it takes the request, so a
        /// second value set before that pass replaces the first.
        /// </summary>
        public State_writer_t stateWriter = State_writer_t.WRITE_NONE;
        public enum State_writer_t
        {
            WRITE_COMMAND_READ_PAGES,
            WRITE_COMMAND_WRITE_PAGES_BASIC,
            WRITE_COMMAND_WRITE_PAGES_PRO,
            WRITE_COMMAND_WRITE_PAGES_RES,
            WRITE_COMMAND_ERASE_BLOCK,
            WRITE_COMMAND_CHECK_CRC,
            WRITE_COMMAND_CHECK_LOGO,
            WRITE_COMMAND_CHECK_FONT,
            WRITE_COMMAND_CHECK_CURST,
            WRITE_COMMAND_RUNBOOT,
            WRITE_NONE,
        }

        /// <summary>
        /// Position inside the current multi-byte field of the frame being received; reset at sync
        /// and between the address and data fields.
        /// </summary>
        public uint byteCounter = 0;
        /// <summary>
        /// Firmware text from the descriptor reply; stays empty when the reply carried no text, and
        /// connectedDevice then leaves out that line.
        /// </summary>
        public string versionFirmware = "";
        /// <summary>
        /// Three board version bytes from the descriptor, shown as a.b.c and compared byte by byte
        /// with a file's VersionBoard section.
        /// </summary>
        public byte[] versionBoard = new byte[3];
        /// <summary>
        /// Filled with the 64 data bytes of a CMD_RESP_KEY reply and saved as the .key file.
        /// </summary>
        public byte[] publicKey = new byte[64];

        public const byte USB_CDC_VERSION = 0x01;

        // Variables for send and receive request
        public bool isProcessRead = false;
        /// <summary>
        /// Page number of the next read request: read sets it to the region address divided by the
        /// page size, and each page reply moves it on by one.
        /// </summary>
        public ushort numStartPageRead = 0;
        /// <summary>
        /// Pages still to request after the one in flight; read stores the count minus one, so a
        /// value of zero when a reply arrives means that reply was the last page.
        /// </summary>
        public uint pagesRead;

        public bool isProcessErase = false;
        /// <summary>
        /// Block number sent in the next erase frame, counted in 8192-byte blocks from flash
        /// address zero.
        /// </summary>
        public ushort numStartblockErase = 0;
        /// <summary>
        /// Blocks still to erase after the one in flight, counted the same way as pagesRead.
        /// </summary>
        public uint blocksErase;

        public bool isProcessWrite = false;
        /// <summary>
        /// Page number the next write frame addresses, and the page number a write reply must echo
        /// for the job to advance.
        /// </summary>
        public ushort numStartPageWrite = 0;
        /// <summary>
        /// Pages still to write after the one in flight; zero when a reply arrives means the job is
        /// done.
        /// </summary>
        public uint pagesWrite;

        /// <summary>
        /// Set by commandHandler when the last page or block of a read, write or erase is
        /// acknowledged. The waits in updateFirmware end on it, and timer_Tick uses it to finish
        /// the progress bar.
        /// </summary>
        private bool processRWEisComplete = false;

        /// <summary>
        /// Set by every descriptor reply. searchDevice accepts a port only once it is set, and the
        /// status indicator turns green only with it.
        /// </summary>
        public bool descriptorOk = false;
        /// <summary>
        /// Keeps timer_Tick from starting a second searchDevice while one is running, and from
        /// clearing connected while a search is cycling through ports.
        /// </summary>
        public bool processSearchDevice = false;
        public byte deviceId = (byte)Device_ID.Неопределенный;
        public bool prevStateControlWrite = false;
        /// <summary>
        /// Set on the receive thread and polled from a worker task in waitForKeyUpdate; volatile
        /// makes each poll read the field afresh.
        /// </summary>
        public volatile bool keyUpdate = false;
        public bool versionPro = false;
        
        //validateFile
        public const int NOT_VALID = -1;
        /// <summary>
        /// Return codes of validateFile; checkAndUploadFw starts an update only on VALID_FILE.
        /// </summary>
        public const int VALID_FILE = 1;
        /// <summary>
        /// Firmware bytes copied out of the BASIC or PRO section by updateFirmware; sendCommand
        /// reads them page by page from indexFilePnc.
        /// </summary>
        public byte[] firmware;
        /// <summary>
        /// Firmware length in bytes: it sizes the firmware erase and write, and its four bytes form
        /// the payload of the firmware CRC request.
        /// </summary>
        public int lenghtFw = 0;
        public uint crcFw = 0;

        /// <summary>
        /// Source buffer for WRITE_COMMAND_WRITE_PAGES_RES frames. updateFirmware replaces it with
        /// a copy of the logo, font or state section before each of those writes, and with the
        /// merged 8192-byte image before WriteRes.
        /// </summary>
        public byte[] resource;

        /// <summary>
        /// Firmware variant taken from the file by validateFile; updateFirmware uses it to choose
        /// between WriteFwPro and WriteFwBasic.
        /// </summary>
        public byte deviceMod = 0;

        //updateFirmware
        public bool waitFlagCrcValid = false;
        /// <summary>
        /// Verdicts of the last firmware and section CRC replies: a reply whose first data byte is
        /// 0xA5 sets the flag, any other value clears it.
        /// </summary>
        public bool CrcFirmwareIsOk = false;
        public bool CrcSectionIsOk = false;
        /// <summary>
        /// Current step of updateFirmware. commandHandler and handlerNotAnswerAndOneReplayCmd also
        /// read it to decide which command to queue when a page must be resent.
        /// </summary>
        public Stage_update stage = Stage_update.EraseFw;

        /// <summary>
        /// Steps of updateFirmware. The loop visits them in this order, skipping the firmware,
        /// logo, font and state groups when the file lacks those sections: each group is erase,
        /// write, then check. The resource group (read, erase, write) follows the earlier groups
        /// unless the update is aborted or the firmware CRC fails, then comes an optional reboot
        /// and exit.
        /// </summary>
        public enum Stage_update
        {
            EraseFw,
            WriteFwPro,
            WriteFwBasic,
            CheckCrc,
            EraseLogo,
            WriteLogo,
            CheckLogo,
            EraseFont,
            WriteFont,
            CheckFont,
            EraseState,
            WriteState,
            CheckState,
            ReadRes,
            EraseRes,
            WriteRes,
            RunBoot,
            Exit
        }

        /// <summary>
        /// Flash byte addresses of each region. erase divides them by 8192 to get a block number,
        /// for example 0x0D6000 gives block 107, while read and write divide them by the page size
        /// to get a page number.
        /// </summary>
        public enum AddressMap
        {
            firmware = 0x06C000,
            resource = 0x0D6000,
            logo = 0x0D8000,
            font = 0x0DC000,
            currentState = 0x0FC000,
        }

        /// <summary>
        /// Section tags of a .pnc file, where the numeric value of each name is the tag byte. The
        /// Logo, Font and CurrentState values are also sent as the address field of a section CRC
        /// request. COUNT_SECTIONS, like any byte without a case in validateFile, makes the file
        /// fail.
        /// </summary>
        public enum SectionType : byte
        {
            BASIC,
            PRO,
            Profiles,
            Palettes,
            Themes,
            Transducers,
            Sense,
            Power,
            Service,
            Logo,
            Font,
            CurrentState,
            Version,
            VersionBoard,
            DeviceId,
            COUNT_SECTIONS,
        }

        /// <summary>
        /// States of validateFile as it walks the file one byte at a time.
        /// </summary>
        public enum State_ValidFile_t
        {
            SOF,
            SECTION_CONTROL,
            SECTION_PARSE,
            FINISH,
            FAILURE,
        }

        /// <summary>
        /// Sections of the last validated file, keyed by tag. Dictionary.Add throws on a second
        /// section with the same tag, and validateFile turns that into error code 3.
        /// </summary>
        private Dictionary<SectionType, byte[]> sections = new Dictionary<SectionType, byte[]>();

        /// <summary>
        /// Receives the pages read during ReadRes, appended in arrival order at
        /// resourceByteCounter, which read resets to 0.
        /// </summary>
        public byte[] resourceBuffer;
        public int resourceByteCounter = 0;

        /// <summary>
        /// Set when counterCycles reaches TIMEOUT_PROCESS during a wait. updateFirmware then aborts
        /// the update, except in the logo, font and state check stages, which clear it and treat
        /// the section as verified.
        /// </summary>
        public bool timeoutProcess = false;
        /// <summary>
        /// Timer ticks since the last reply of the running operation. It counts only while
        /// enableCycleCounter is set, and most replies reset it to zero.
        /// </summary>
        public int counterCycles = 0;
        /// <summary>
        /// Ticks without a descriptor reply before controlConnections declares the link down; the
        /// timer keeps the WinForms default interval of 100 ms, so 10 ticks is about one second,
        /// and a repeat request goes out at tick 5.
        /// </summary>
        public int TIMEOUT_LINKDOWN_1S = 10;
        /// <summary>
        /// With 100 ms ticks, an operation is abandoned after about 4 s without a reply (40 ticks),
        /// and its last command is queued once more at about 2 s (20 ticks).
        /// </summary>
        public const int TIMEOUT_PROCESS         = 40;
        public const int REPLY_CMD_HALF_TIMEOUT  = 20;
        /// <summary>
        /// Enables the tick count in timer_Tick; updateFirmware sets it for the whole update and
        /// clears it at the end.
        /// </summary>
        public bool enableCycleCounter = false;

        /************************************************************
            Link Down
        ************************************************************/
        bool checkUsb = false;
        /// <summary>
        /// Set on each descriptor reply; controlConnections clears it when it restarts the
        /// keep-alive count.
        /// </summary>
        private bool receiveDescriptor = false;
        /// <summary>
        /// Ticks counted by controlConnections since the last descriptor reply, or since the check
        /// was armed.
        /// </summary>
        private int counterCyclesCheckUsb = 0;

        /************************************************************
            Others
        ************************************************************/
        public bool noticeUpdate = false;
        /// <summary>
        /// noticeUpdate mirrors bit 0 of the descriptor's last byte. blockNoticeUpdate keeps
        /// connectedDevice from showing the success message again until a descriptor arrives with
        /// that bit clear.
        /// </summary>
        public bool blockNoticeUpdate = false;
        /// <summary>
        /// When set, ends the wait in spinnerWaitSaveFileNetwork and restores the download button's
        /// text and theme.
        /// </summary>
        private bool downloadIsOK = false;
        /// <summary>
        /// While set, timer_Tick skips controlConnections, so no keep-alive descriptor request is
        /// sent during a port search or an update.
        /// </summary>
        public bool lockReqDescr = false;

        /// <summary>
        /// Let searchDevice start each background thread only when the previous thread of that kind
        /// has left its loop.
        /// </summary>
        private bool receiveHandlerIsWork = false;
        private bool sendCommandIsWork = false;

        /// <summary>
        /// At most one window of each editor kind is open; its FormClosed handler disposes it and
        /// nulls the field, so the menu item opens a new one next time.
        /// </summary>
        private MetroFramework.Forms.MetroForm editorPalette;
        private MetroFramework.Forms.MetroForm editorMenu;

        /// <summary>
        /// Total and current stage numbers shown in the progress label; updateFirmware adds three
        /// for each firmware, logo, font or state group present and four for the table sections.
        /// </summary>
        int numStagesUpdate = 0;
        int cntStagesUpdate = 0;

        /// <summary>
        /// Log shared by all instances; updateFirmware calls finalize on it once the update loop
        /// ends.
        /// </summary>
        private static Journal log;

        /// <summary>
        /// Builds the controls, creates the log and starts the timer. The first tick finds
        /// connected false and no search running, so it calls searchDevice.
        /// </summary>
        public Main()
        {
            InitializeComponent();

            log = new Journal();
            // Clearing connected on exit ends the loops of both background threads.
            Application.ApplicationExit += new EventHandler(this.OnApplicationExit);
            timer.Start();
        }

        /// <summary>
        /// Hides the update button, disables the key menu item and shows connection instructions.
        /// timer_Tick calls it when the port has closed, and controlConnections calls it when the
        /// keep-alive times out.
        /// </summary>
        private void disconnectDevice()
        {
            metroButtonUpdateFW.Visible = false;
            toolStripMenuItemReqKey.Enabled = false;
            metroLabelVersionPC81.Text = "Нет связи с эхолотом. В эхолоте необходимо:\r\n" +
                                         "1. Зайти в меню\r\n" +
                                         "2. Выбрать раздел \"Системные настройки\"\r\n" +
                                         "3. Выбрать пункт \"Обновление ПО\"\r\n" +
                                         "4. Подключить фирменный датакабель к\r\n   эхолоту, затем в USB - порт компьютера.\r\n";            
        }

        /// <summary>
        /// Shows the device and board version from the descriptor fields and enables the update
        /// controls; searchDevice calls it on the UI thread after a port answers.
        /// </summary>
        private void connectedDevice()
        {
            metroButtonUpdateFW.Visible = true;
            metroButtonUpdateFW.Enabled = true;
            toolStripMenuItemReqKey.Enabled = true;
            // Any id other than the one known device is shown as unknown, but the update controls
            // are enabled just the same.
            string deviceName = (deviceId == (byte)Device_ID.Практик_8) ? "Практик 8" : "С неизвестным идентификатором";
            string strVersionBoard = versionBoard[0].ToString() + "." + versionBoard[1].ToString() + "." + versionBoard[2].ToString();
            string txt = "Подключено устройство: " + deviceName + ".\r\n";
            txt += "Версия платы: " + strVersionBoard + "\r\n";
            if (versionFirmware != "")
            {
                txt += "ПО: " + versionFirmware;
            }

            metroLabelVersionPC81.Text = txt; 

            // Вывод оповещения об окончании успешного обновления 1 раз за сессию подключения.
            if (noticeUpdate && !blockNoticeUpdate)
            {
                // Shown once per connection session: noticeUpdate comes from the descriptor flag,
                // and blockNoticeUpdate suppresses repeats until a descriptor arrives with the
                // flag clear.
                MetroFramework.MetroMessageBox.Show(this, "Обновление ПО успешно завершено.", "Готово",
                                           MessageBoxButtons.OK, MessageBoxIcon.Question);
                blockNoticeUpdate = true;
            }
        }

        /// <summary>
        /// Tries each serial port name in turn. For each one it opens the port, makes sure both
        /// worker threads are running, sends a descriptor request and waits about 500 ms (five 100
        /// ms sleeps) for descriptorOk. The first port that answers stays open and the loop ends;
        /// any other port is closed and the next name is tried. connected is set before the threads
        /// start because it is their loop condition.
        /// </summary>
        private async void searchDevice()
        {
            processSearchDevice = true;
            
            string[] portNames = SerialPort.GetPortNames();            
            foreach (String name in portNames)
            {
                try
                {                    
                    // Reset for each port so only a reply on this port counts; lockReqDescr keeps
                    // timer_Tick's keep-alive out of the probe.
                    descriptorOk = false;
                    lockReqDescr = true;
                    connected = true;
                    pc81.PortName = name;
                    // Read buffer of 1048576 bytes (1 MiB) and one-second read and write timeouts.
                    pc81.ReadBufferSize = 1048576;
                    pc81.ReadTimeout = 1000;
                    pc81.WriteTimeout = 1000;

                    // Open runs on a worker task so the UI thread does not block on it. An open
                    // failure is swallowed, so a port that failed to open simply never answers and
                    // the wait below runs out.
                    await Task.Run(() =>
                    {
                        try
                        {
                            pc81.Open();

                        }
                        catch
                        {
                        }
                    });

                    // Threads from an earlier port are reused while still running; a new thread
                    // starts only after the old one has left its loop.
                    if (receiveHandlerIsWork == false)
                    {
                        new Thread(receiveHandler)
                        {
                            IsBackground = true
                        }.Start();
                    }
                    if (sendCommandIsWork == false)
                    {
                        new Thread(sendCommand)
                        {
                            IsBackground = true
                        }.Start();
                    }

                    // Probe for the device: only a descriptor reply sets descriptorOk.
                    usbSendCommand(CMD_REQ_DESCRIPTOR, 0, 0);

                    // Five passes of 100 ms give roughly half a second per port before it is given
                    // up.
                    int timeout = 5;
                    await Task.Run(() =>
                    {
                        while (!descriptorOk)
                        {
                            Thread.Sleep(100);
                            if (--timeout == 0)
                            {
                                break;
                            }
                        }
                    });

                    // The port has answered: it stays open, the search ends, and the device
                    // details are shown.
                    if (descriptorOk)
                    {                        
                        connectedDevice();
                        break;
                    }

                    // No answer: connected is cleared so the worker threads leave their loops, and
                    // the port is released before the next name is tried.
                    connected = false;
                    pc81.DiscardInBuffer();
                    pc81.DiscardOutBuffer();
                    pc81.Dispose();
                    pc81.Close();
                }
                catch
                {
                    // Reached when a port call throws, for example when the device has gone; the
                    // port is closed without touching its buffers.
                    connected = false;
                    try
                    {
                        // Буферы порта пропавшего устройства не очистить: только закрыть
                        pc81.Dispose();
                        pc81.Close();
                    }
                    catch 
                    {
                        
                    }
                }
            }

            // Reached after a port is accepted or every name has been tried. If none answered,
            // connected is still false, so the next tick starts another search.
            processSearchDevice = false;
            lockReqDescr = false;
        }

        /// <summary>
        /// Opens the File menu just below its link.
        /// </summary>
        private void metroLinkFile_Click(object sender, EventArgs e)
        {
            metroContextMenuFile.Show(metroLinkFile, 0, metroLinkFile.Height);
        }

        private void metroLinkAbout_Click(object sender, EventArgs e)
        {
            metroContextMenuAbout.Show(metroLinkAbout, 0, metroLinkFile.Height);
        }

        private void toolStripMenuItemAbout_Click(object sender, EventArgs e)
        {
            About about = new About();
            about.Show();
        }

        private void toolStripMenuItemExit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Ends the background loops by clearing their shared loop condition.
        /// </summary>
        private void OnApplicationExit(object sender, EventArgs e)
        {
            connected = false;
        }

        /// <summary>
        /// Sets the connection indicator: red when the port is closed, yellow when it is open but
        /// no descriptor has arrived, green when both hold. Checked is cleared before the style
        /// changes and set again afterwards.
        /// </summary>
        private void setStatusIndicator(bool open, bool descrOk)
        {
            if (open)
            {
                this.indicatorConnect.Checked = false;
                if (descrOk)
                {
                    this.indicatorConnect.Style = MetroFramework.MetroColorStyle.Green;
                }
                else
                {
                    this.indicatorConnect.Style = MetroFramework.MetroColorStyle.Yellow;
                }
                this.indicatorConnect.Checked = true;
            }
            else
            {
                this.indicatorConnect.Checked = false;
                this.indicatorConnect.Style = MetroFramework.MetroColorStyle.Red;
                this.indicatorConnect.Checked = true;
            }
        }

        /// <summary>
        /// Sends a frame with a command and address and no copied data. Write errors are swallowed
        /// and the method always returns true, so a lost frame only shows as a missing reply caught
        /// by the timeouts.
        /// </summary>
        bool usbSendCommand(byte cmd, ushort lenghtDataCommand, ushort address)
        {
            CommandFrame f = new CommandFrame();
            f.field.lenghtDataCommand = lenghtDataCommand;
            f.field.command = cmd;
            f.field.address = address;
            f.MakeByteArr();
            try
            {
                pc81.Write(f.pack, 0, f.fullLengh);
            }
            catch
            {
                
            }
            return true;
        }

        /// <summary>
        /// Sends a frame whose data is copied from buf starting at indexSource. The copy length is
        /// the smaller of the declared length and the bytes left in buf, so if only 100 bytes
        /// remain at indexSource just those 100 are copied while the frame still declares a full
        /// page. The CRC request also uses this overload with a four-byte buffer.
        /// </summary>
        bool usbSendCommand(byte cmd, ushort lenghtDataCommand, ushort address, byte[] buf, int indexSource)
        {
            CommandFrame f = new CommandFrame();
            f.field.lenghtDataCommand = lenghtDataCommand;
            f.field.command = cmd;
            f.field.address = address;
            // Неполная последняя страница дополняется нулями
            Array.Copy(buf, indexSource, f.field.dataCommand, 0, Math.Min(f.field.lenghtDataCommand, buf.Length - indexSource));
            f.MakeByteArr();
            try
            {
                pc81.Write(f.pack, 0, f.fullLengh);
            }
            catch
            {

            }
            return true;
        }

        /// <summary>
        /// Sends a one-byte payload holding methodId, with address 0.
        /// </summary>
        bool usbSendCommandMethod(byte cmd, byte methodId)
        {
            CommandFrame f = new CommandFrame();
            f.field.lenghtDataCommand = 1;
            f.field.command = cmd;
            f.field.address = 0;
            f.field.dataCommand[0] = methodId;
            f.MakeByteArr();
            try
            {
                pc81.Write(f.pack, 0, f.fullLengh);
            }
            catch
            {

            }
            return true;
        }

        /// <summary>
        /// Acts on one verified frame, on the receive thread. Each reply resets counterCycles and,
        /// for multi-page jobs, queues the next request in stateWriter, so a read, write or erase
        /// moves on one page or block per reply until its remaining count reaches zero and
        /// processRWEisComplete is set.
        /// </summary>
        void commandHandler()
        {
            switch (frame.field.command)
            {
                // ПОЛУЧЕН ДЕСКРИПТОР ОТ УСТРОЙСТВА
                case CMD_RESP_DESCRIPTOR:
                    // Descriptor data layout: byte 0 is the device id, bytes 1 to 3 the board
                    // version, then the firmware text, and the last byte carries the update flag
                    // in bit 0.
                    deviceId = frame.field.dataCommand[0];
                    Array.Copy(frame.field.dataCommand, 1, versionBoard, 0, versionBoard.Length);
                    // The text runs from byte 4 up to the byte before the flag: a 10-byte payload
                    // gives text from bytes 4 to 8 (five characters) and the flag in byte 9, while
                    // a 5-byte payload gives an empty string.
                    if (frame.field.lenghtDataCommand > 4)
                    {
                        versionFirmware = Encoding.UTF8.GetString(frame.field.dataCommand, 4, frame.field.lenghtDataCommand - 5);
                    }

                    // Bit 0 set reports a completed update; connectedDevice then shows the success
                    // message once.
                    if ((frame.field.dataCommand[frame.field.lenghtDataCommand - 1] & 0x01) == 0x01)
                    {
                        noticeUpdate = true;
                    }
                    else if ((frame.field.dataCommand[frame.field.lenghtDataCommand - 1] & 0x01) == 0x00)
                    {
                        blockNoticeUpdate = false;
                        noticeUpdate = false;
                    }
                    descriptorOk = true;
                    receiveDescriptor = true;
                    break;

                // ОТВЕТ ОТ УСТРОЙСТВА ПОСЛЕ СТИРАНИЯ БЛОКА
                case CMD_ACCEPT_ERASE:
                    // Any erase acknowledgement resets the timeout count, even outside an erase
                    // job.
                    counterCycles = 0;
                    if (isProcessErase == true)
                    {
                        // blocksErase counts the blocks after the one just acknowledged. Erasing
                        // 20000 bytes gives 3 blocks and erase leaves 2, so acks arrive for blocks
                        // n, n+1 and n+2, and the third ack finds zero and ends the job.
                        if(blocksErase > 0)
                        {
                            numStartblockErase++;
                            blocksErase--;
                            stateWriter = State_writer_t.WRITE_COMMAND_ERASE_BLOCK;
                        }
                        else
                        {
                            isProcessErase = false;
                            processRWEisComplete = true;
                        }
                    }
                    break;

                // ОТВЕТ ОТ УСТРОЙСТВА НЕ ВЫПОЛНИЛ КОМАНДУ
                case CMD_FAIL_COMPLETE:
                    // A failed erase is resent for the same block number, since numStartblockErase
                    // only moves on an acknowledgement.
                    if (isProcessErase == true)
                    {
                        log.write("rpc", "fc_e");
                        stateWriter = State_writer_t.WRITE_COMMAND_ERASE_BLOCK;
                    }
                    else if (isProcessWrite == true)
                    {
                        log.write("rpc", "fc_w");
                        Invoke(new Action(() => MetroFramework.MetroMessageBox.Show(this, "Команда записи не обработана", "Ошибка")));
                        // counterCycles is moved past the half-timeout mark so
                        // handlerNotAnswerAndOneReplayCmd does not queue a second resend; the full
                        // timeout still applies.
                        counterCycles = REPLY_CMD_HALF_TIMEOUT + 1;
                        // sendCommand had already moved indexFilePnc past the rejected page.
                        // Stepping back one page, but not below zero, makes the resend carry the
                        // same data for the unchanged numStartPageWrite.
                        if (indexFilePnc >= CommandFrame.DATA_COMMAND_LENGHT)
                        {
                            indexFilePnc -= CommandFrame.DATA_COMMAND_LENGHT;
                        }
                        else
                        {
                            indexFilePnc = 0;
                        }

                        switch (stage)
                        {
                            case Stage_update.WriteFwPro: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_PRO; break;
                            case Stage_update.WriteFwBasic: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_BASIC; break;
                            case Stage_update.CheckCrc: break;
                            case Stage_update.EraseLogo: break;
                            case Stage_update.WriteLogo: 
                            case Stage_update.WriteFont: 
                            case Stage_update.WriteState: 
                            case Stage_update.WriteRes: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_RES; break;                           
                        }
                    }
                    else if (isProcessRead == true)
                    {
                        log.write("rpc", "fc_r");
                        Invoke(new Action(() => MetroFramework.MetroMessageBox.Show(this, "Команда чтения не обработана", "Ошибка")));
                        // A failed read is requested again at the same numStartPageRead.
                        stateWriter = State_writer_t.WRITE_COMMAND_READ_PAGES;
                    }
                    break;

                // BULK IN
                case CMD_RESP_RW_PAGE:
                    counterCycles = 0;
                    if (isProcessRead == true)
                    {
                        log.write("rpc", "rwp_r: " + frame.field.address);
                        // Each page is appended at resourceByteCounter in arrival order; the reply
                        // address is only logged, so the buffer layout relies on one reply per
                        // request.
                        Array.Copy(frame.field.dataCommand, 0, resourceBuffer, resourceByteCounter, CommandFrame.DATA_COMMAND_LENGHT);
                        resourceByteCounter += CommandFrame.DATA_COMMAND_LENGHT;
                        // read stores the page count minus one, so for an 8192-byte region the
                        // last of its pages arrives with pagesRead already at zero and ends the
                        // job.
                        if (pagesRead > 0)
                        {
                            numStartPageRead++;
                            pagesRead--;
                            stateWriter = State_writer_t.WRITE_COMMAND_READ_PAGES;
                        }
                        else
                        {
                            isProcessRead = false;
                            processRWEisComplete = true;
                        }
                    }
                    else if (isProcessWrite == true)
                    {
                        log.write("rpc", "rwp_w: " + frame.field.address);
                        if (pagesWrite > 0)
                        {                            
                            // A reply advances the write only when it echoes the page just sent.
                            // Any other address only restarts the timeout count, so the
                            // half-timeout resend comes 20 ticks later.
                            if (frame.field.address == numStartPageWrite)
                            {
                                numStartPageWrite++;
                                pagesWrite--;
                                switch (stage)
                                {
                                    case Stage_update.WriteFwPro: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_PRO; break;
                                    case Stage_update.WriteFwBasic: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_BASIC; break;
                                    case Stage_update.CheckCrc: break;
                                    case Stage_update.EraseLogo: break;
                                    case Stage_update.WriteLogo:
                                    case Stage_update.WriteFont:
                                    case Stage_update.WriteState:
                                    case Stage_update.WriteRes: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_RES; break;
                                }
                                
                            }
                            else
                            {
                                counterCycles = 0;
                            }
                        }
                        else
                        {
                            // With no pages left, this reply closes the write whatever address it
                            // carries, and the data offset is reset for the next job.
                            indexFilePnc = 0;
                            isProcessWrite = false;
                            processRWEisComplete = true;
                        }
                    }
                    break;

                case CMD_RESP_CHECK_CRC:
                    counterCycles = 0;
                    // CRC ok
                    if (frame.field.dataCommand[0] == 0xA5)
                    {                        
                        // A first data byte of 0xA5 counts as a match and any other value as a
                        // mismatch; either way waitFlagCrcValid is lowered so the waiting stage
                        // goes on.
                        CrcFirmwareIsOk = true;
                    }
                    // CRC fail
                    else
                    {
                        CrcFirmwareIsOk = false;
                    }
                    log.write("rpc", "crfw: " + frame.field.dataCommand[0]);
                    waitFlagCrcValid = false;
                    break;

                case CMD_RESP_CHECK_CRC_SEC:
                    counterCycles = 0;
                    // CRC ok
                    if (frame.field.dataCommand[0] == 0xA5)
                    {
                        CrcSectionIsOk = true;
                    }
                    // CRC fail
                    else
                    {
                        CrcSectionIsOk = false;
                    }
                    log.write("rpc", "crsec: " + frame.field.dataCommand[0]);
                    waitFlagCrcValid = false;
                    break;

                case CMD_RESP_KEY:
                    // Only a 64-byte payload is taken; any other length leaves keyUpdate false, so
                    // waitForKeyUpdate runs out its wait.
                    if (frame.field.lenghtDataCommand == 64)
                    {
                        Array.Copy(frame.field.dataCommand, publicKey, 64); 
                        keyUpdate = true;
                    }
                    break;

                // USING ONLY BULK
                case CMD_REQ_READ_PAGE:
                    // These request codes need no action when they arrive from the device.
                    break;
                // USING ONLY BULK
                case CMD_WRITE_PAGE:
                    break;
                // ОТВЕТ ОТ УСТРОЙСТВА НА КОМАНДУ УСТАНОВКИ ХАРАКТЕРИСТИК МИК.ПРОГР. 
                case CMD_SETUP_METHOD:
                    break;
            }
        }

        /// <summary>
        /// Writes len bytes of data to path. It truncates the file on the first call after
        /// firstOpenFile is set and appends on every later call, which is why callers set
        /// firstOpenFile before a fresh save.
        /// </summary>
        public void saveReadDataToFile(byte[] data, int len, string path)
        {
            using (FileStream stream = new FileStream(path, firstOpenFile ? FileMode.OpenOrCreate : FileMode.Append))
            {
                if (firstOpenFile)
                {
                    stream.SetLength(0);
                }
                stream.Write(data, 0, len);
                firstOpenFile = false;
            }
        }

        /// <summary>
        /// Receive thread: about every millisecond it drains the bytes already buffered, feeds each
        /// one to unpackFrameUsbCdc and calls commandHandler as soon as a frame's CRC checks.
        /// Because the handler runs before the next byte is parsed, the shared frame is never
        /// overwritten while it is being read. Read errors are swallowed, so the thread keeps
        /// running until connected is cleared.
        /// </summary>
        void receiveHandler()
        {
            receiveHandlerIsWork = true;
            while (connected)
            {
                try
                {
                    Thread.Sleep(1);
                    if (pc81.IsOpen)
                    {
                        try
                        {
                            // Only the count available now is read; bytes that arrive during the
                            // loop wait for the next pass.
                            int loopLen = pc81.BytesToRead;

                            for (int byteIndex = 0; byteIndex < loopLen; byteIndex++)
                            {
                                if (unpackFrameUsbCdc((byte)pc81.ReadByte()))
                                {          
                                    commandHandler();
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch (TimeoutException)
                {
                }
            }
            receiveHandlerIsWork = false;
        }

        /// <summary>
        /// Send thread: it checks stateWriter about every millisecond and turns each request into
        /// one frame. It stops when connected clears or the port is no longer open.
        /// </summary>
        void sendCommand()
        {
            sendCommandIsWork = true;
            while (connected)
            {
                Thread.Sleep(1);              
                if (!pc81.IsOpen)
                {
                    break;
                }
                // Команда снимается до отправки: ответ на неё может задать следующую
                State_writer_t command = stateWriter;
                // WRITE_NONE is left as it is, so an idle pass writes nothing to the shared field.
                if (command != State_writer_t.WRITE_NONE)
                {
                    stateWriter = State_writer_t.WRITE_NONE;
                }
                switch (command)
                {
                    case State_writer_t.WRITE_COMMAND_READ_PAGES:
                        log.write("tpc", "rc: " + numStartPageRead.ToString());
                        usbSendCommand(CMD_REQ_READ_PAGE, 0, numStartPageRead);
                        break;

                    case State_writer_t.WRITE_COMMAND_WRITE_PAGES_BASIC:
                        log.write("tpc", "wcb: " + numStartPageWrite.ToString() + "-" + indexFilePnc);
                        usbSendCommand(CMD_WRITE_PAGE_BASIC, CommandFrame.DATA_COMMAND_LENGHT, numStartPageWrite, this.firmware, indexFilePnc);
                        // Advanced after sending so the next page's data follows; the failure and
                        // timeout paths step it back to resend.
                        indexFilePnc += CommandFrame.DATA_COMMAND_LENGHT;
                        break;

                    case State_writer_t.WRITE_COMMAND_WRITE_PAGES_PRO:
                        log.write("tpc", "wcp: " + numStartPageWrite.ToString() + "-" + indexFilePnc);
                        usbSendCommand(CMD_WRITE_PAGE_PRO, CommandFrame.DATA_COMMAND_LENGHT, numStartPageWrite, this.firmware, indexFilePnc);
                        indexFilePnc += CommandFrame.DATA_COMMAND_LENGHT;
                        break;

                    case State_writer_t.WRITE_COMMAND_WRITE_PAGES_RES:
                        log.write("tpc", "wcr: " + numStartPageWrite.ToString() + "-" + indexFilePnc);
                        usbSendCommand(CMD_WRITE_PAGE, CommandFrame.DATA_COMMAND_LENGHT, numStartPageWrite, this.resource, indexFilePnc);
                        indexFilePnc += CommandFrame.DATA_COMMAND_LENGHT;
                        break;

                    case State_writer_t.WRITE_COMMAND_ERASE_BLOCK:
                        log.write("tpc", "ec: " + numStartblockErase.ToString());
                        usbSendCommand(CMD_ERASE_BLOCK, 0, numStartblockErase);
                        break;

                    case State_writer_t.WRITE_COMMAND_CHECK_CRC:
                        // The firmware length, converted with BitConverter in machine byte order,
                        // is the whole four-byte payload of the request at address 0.
                        byte[] lenghtFWarr = BitConverter.GetBytes(this.lenghtFw);
                        log.write("tpc", "ccrc: " + lenghtFWarr.Length);
                        usbSendCommand(CMD_REQ_CHECK_CRC, (ushort)lenghtFWarr.Length, 0, lenghtFWarr, 0);
                        break;

                    case State_writer_t.WRITE_COMMAND_RUNBOOT:
                        log.write("tpc", "boot");
                        usbSendCommand(CMD_RUN_BOOT, 0, 0);
                        break;

                    case State_writer_t.WRITE_COMMAND_CHECK_LOGO:
                        log.write("tpc", "ccrcl");
                        // Section CRC requests carry no data; the address field holds the
                        // SectionType value of the section to check.
                        usbSendCommand(CMD_REQ_CHECK_CRC_SEC, 0, (ushort)SectionType.Logo);
                        break;

                    case State_writer_t.WRITE_COMMAND_CHECK_FONT:
                        log.write("tpc", "ccrcf");
                        usbSendCommand(CMD_REQ_CHECK_CRC_SEC, 0, (ushort)SectionType.Font);
                        break;

                    case State_writer_t.WRITE_COMMAND_CHECK_CURST:
                        log.write("tpc", "ccrcs");
                        usbSendCommand(CMD_REQ_CHECK_CRC_SEC, 0, (ushort)SectionType.CurrentState);
                        break;

                    case State_writer_t.WRITE_NONE:
                        break;
                }
            }
            sendCommandIsWork = false;
        }

        /// <summary>
        /// Prepares a page write from the start of firmware or resource. The page count rounds up,
        /// so 2.5 pages of data give 3 pages; the start page is the byte address divided by the
        /// page size. It queues the first page and leaves pagesWrite one lower as the count still
        /// to follow, and commandHandler queues the rest, one per accepted reply.
        /// </summary>
        public void write(AddressMap adr, uint lenght, Stage_update mode)
        {
            pagesWrite = (lenght + CommandFrame.DATA_COMMAND_LENGHT - 1) / CommandFrame.DATA_COMMAND_LENGHT;
            // An address below one page maps to page 0; integer division means an address inside a
            // page starts at that page's beginning.
            numStartPageWrite = ((uint)adr >= CommandFrame.DATA_COMMAND_LENGHT) ? (ushort)((uint)adr / CommandFrame.DATA_COMMAND_LENGHT) : (ushort)0;
            metroProgressBar.Maximum = (int)pagesWrite;
            metroProgressBar.Minimum = 0;
            metroProgressBar.Value = 0;
            isProcessWrite = true;
            processRWEisComplete = false;
            indexFilePnc = 0;
            timeoutProcess = false;
            counterCycles = 0;
            switch (mode)
            {
                case Stage_update.WriteFwBasic: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_BASIC; break;
                case Stage_update.WriteFwPro: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_PRO; break;
                case Stage_update.WriteLogo: 
                case Stage_update.WriteFont: 
                case Stage_update.WriteState: 
                case Stage_update.WriteRes: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_RES; break;
            }
            // After this, zero means the first reply already finishes a one-page write.
            pagesWrite--;
        }

        /// <summary>
        /// Asks for a .pnc file and loads all of it into filePnc, clearing the sections of any
        /// earlier file. Returns false when the dialog is cancelled.
        /// </summary>
        private bool openWriteFile()
        {
            bool status = false;
            OpenFileDialog openFileDialog = new OpenFileDialog()
            {
                Filter = "PC81 files (*.pnc)|*.pnc"
            };

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                if (openFileDialog.FileName != "")
                {
                    this.filePnc = File.ReadAllBytes(openFileDialog.FileName);
                    status = true;
                    sections.Clear();
                }
            }

            return status;
        }

        /// <summary>
        /// Feeds one received byte through the frame state machine. It returns true only on the CRC
        /// byte of a frame that passes frame.CheckCRC, and a frame that fails is dropped. Fields
        /// are written straight into the shared frame, so they stay valid only until the next frame
        /// starts arriving.
        /// </summary>
        public bool unpackFrameUsbCdc(byte buf)
        {
            bool result = false;

            switch (state)
            {
                case State_receiver_t.RECEIVE_SYNC:
                    // Any byte other than the sync byte is skipped, so the receiver recovers from
                    // noise by waiting for the next 0x7E.
                    byteCounter = 0;
                    if (buf == SOF_PACKAGE_IDENTIFICATOR)
                    {
                        state = State_receiver_t.RECEIVE_LENGHT;
                    }
                    break;
                case State_receiver_t.RECEIVE_LENGHT:
                    // The length is little-endian: the bytes 0x10 then 0x02 give 0x0210, which is
                    // 528.
                    if (byteCounter == 1)
                    {
                        frame.field.lenghtDataCommand |= (ushort)(buf << 8);
                        state = State_receiver_t.RECEIVE_COMMAND;
                    }
                    else
                    {
                        frame.field.lenghtDataCommand = buf;
                    }
                    byteCounter++;
                    break;

                case State_receiver_t.RECEIVE_COMMAND:
                    frame.field.command = buf;
                    state = State_receiver_t.RECEIVE_ADDRESS;
                    byteCounter = 0;
                    break;

                case State_receiver_t.RECEIVE_ADDRESS:
                    if (byteCounter == 1)
                    {
                        frame.field.address |= (ushort)(buf << 8);
                        byteCounter = 0;
                        // A zero-length frame goes straight from the address to the CRC byte.
                        if (frame.field.lenghtDataCommand != 0)
                        {
                            state = State_receiver_t.RECEIVE_DATA;
                        }
                        else
                        {
                            state = State_receiver_t.RECEIVE_CRC;
                        }
                    }
                    else
                    {
                        frame.field.address = buf;
                        byteCounter++;
                    }
                    break;

                case State_receiver_t.RECEIVE_DATA:
                    // The data field ends at index length minus one; that byte is stored and the
                    // next byte is taken as the CRC.
                    if (byteCounter == (frame.field.lenghtDataCommand - 1))
                    {
                        state = State_receiver_t.RECEIVE_CRC;
                        frame.field.dataCommand[byteCounter] = buf;
                        byteCounter = 0;
                    }
                    else
                    {
                        frame.field.dataCommand[byteCounter++] = buf;
                    }

                    break;

                case State_receiver_t.RECEIVE_CRC:
                    if (frame.CheckCRC(buf))
                    {
                        result = true;
                    }
                    // The machine returns to sync whether or not the CRC matched.
                    state = State_receiver_t.RECEIVE_SYNC;
                    break;

                default:
                    break;
            }

            return result;
        }

        /// <summary>
        /// Maps the current update stage to the text shown in the progress label.
        /// </summary>
        private string getCurrentStage()
        {
            string progressBarInfoText = "";

            switch (stage)
            {
                case Stage_update.EraseFw: progressBarInfoText = "Подготовка обновлений"; break;
                case Stage_update.WriteFwPro: progressBarInfoText = "Установка обновлений ПО"; break;
                case Stage_update.WriteFwBasic: progressBarInfoText = "Установка обновлений ПО"; break;
                case Stage_update.CheckCrc: progressBarInfoText = "Верификация обновлений"; break;
                case Stage_update.EraseLogo: progressBarInfoText = "Подготовка ресурсов изображений"; break;
                case Stage_update.WriteLogo: progressBarInfoText = "Установка ресурсов изображений"; break;
                case Stage_update.CheckLogo: progressBarInfoText = "Верификация ресурсов изображений"; break;
                case Stage_update.EraseFont: progressBarInfoText = "Подготовка ресурсов шрифтов"; break;
                case Stage_update.WriteFont: progressBarInfoText = "Установка ресурсов шрифтов"; break;
                case Stage_update.CheckFont: progressBarInfoText = "Верификация ресурсов шрифтов"; break;
                case Stage_update.EraseState: progressBarInfoText = "Подготовка системных настроек"; break;
                case Stage_update.WriteState: progressBarInfoText = "Установка системных настроек"; break;
                case Stage_update.CheckState: progressBarInfoText = "Верификация системных настроек"; break;
                case Stage_update.ReadRes: progressBarInfoText = "Извлечение настроек эхолота"; break;
                case Stage_update.EraseRes: progressBarInfoText = "Подготовка настроек эхолота"; break;
                case Stage_update.WriteRes: progressBarInfoText = "Установка настроек эхолота"; break;
                case Stage_update.RunBoot: progressBarInfoText = "Перезагрузка"; break;
                case Stage_update.Exit: progressBarInfoText = "Выход"; break;
            }

            return progressBarInfoText;
        }

        /// <summary>
        /// Runs on the UI thread every 100 ms (the timer's default interval). It advances the
        /// timeout count during an update and mirrors the running read, erase or write in the
        /// progress bar. It also manages the link: a closed port while connected leads to
        /// disconnectDevice, an open idle port gets controlConnections, and no connection starts
        /// searchDevice.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            if (enableCycleCounter)
            {
                counterCycles++;
            }
            
            if (isProcessRead)
            {
                // Progress is the total minus what remains: 16 pages with pagesRead at 10 shows 6.
                metroProgressBar.Value = metroProgressBar.Maximum - (int)pagesRead;
                metroLabelProgressBar.Visible = true;
                metroProgressBar.Visible = true;
                metroLabelProgressBar.Text = "Процесс выполнения \t| Стадия " + cntStagesUpdate + " из " + numStagesUpdate + " | " + getCurrentStage();
            }
            else if (isProcessErase)
            {
                metroProgressBar.Value = metroProgressBar.Maximum - (int)blocksErase;
                metroLabelProgressBar.Visible = true;
                metroProgressBar.Visible = true;
                metroLabelProgressBar.Text = "Процесс выполнения \t| Стадия " + cntStagesUpdate + " из " + numStagesUpdate + "   | " + getCurrentStage();

            }
            else if (isProcessWrite)
            {
                metroProgressBar.Value = metroProgressBar.Maximum - (int)pagesWrite;
                metroLabelProgressBar.Visible = true;
                metroProgressBar.Visible = true;
                metroLabelProgressBar.Text = "Процесс выполнения \t| Стадия " + cntStagesUpdate + " из " + numStagesUpdate + " | " + getCurrentStage();

            }
            else if (processRWEisComplete)
            {
                // A finished job fills the bar; a one-unit job counts too even though its bar
                // never left zero. While an update is running the bar and label stay up between
                // stages, otherwise they are hidden.
                if (metroProgressBar.Value != 0 || metroProgressBar.Maximum == 1)
                {
                    metroProgressBar.Value = metroProgressBar.Maximum;
                    if (!enableCycleCounter)
                    {
                        processRWEisComplete = false;
                        metroLabelProgressBar.Visible = false;
                        metroProgressBar.Visible = false;
                        metroLabelProgressBar.Text = "Процесс выполнения";
                    }
                    else
                    {
                        metroLabelProgressBar.Text = "Процесс выполнения \t| Стадия " + cntStagesUpdate + " из " + numStagesUpdate + " | " + getCurrentStage();
                    }
                }
            }

            // Если старое соединение \ форма открылась \ программа открылась то начинаем
            // поиск устройства
            if (connected)
            {
                // The port closed under a live connection: the disconnected text is shown, and
                // connected is cleared unless a search is using the port, so the next tick
                // searches again.
                if (!pc81.IsOpen)
                {
                    disconnectDevice();
                    if(processSearchDevice == false)
                    {
                        connected = false;
                    }
                }
                else
                {
                    if (!lockReqDescr)
                    {
                        controlConnections();
                    }
                    else
                    {
                        // While a search or an update holds lockReqDescr, the keep-alive count
                        // starts again from zero, so the link cannot time out meanwhile.
                        counterCyclesCheckUsb = 0;
                    }                                       
                }                
            }
            else
            {
                // With no connection, any job flags are dropped so no stale progress is shown.
                isProcessRead = false;
                isProcessWrite = false;
                isProcessErase = false;
                metroProgressBar.Value = 0;
                metroLabelProgressBar.Text = "Процесс выполнения";
                if (!processSearchDevice)
                {
                    
                    searchDevice();
                }
            }
            // The indicator follows the real port state, which can differ from connected while a
            // search is running.
            setStatusIndicator(pc81.IsOpen, descriptorOk);
        }

        /// <summary>
        /// Keep-alive while the link is idle. The first call only arms the check and sends a
        /// request. After that, each tick counts up, and a descriptor reply resets the count and
        /// sends a new request. At the halfway tick (5 of 10, about half a second) with no reply,
        /// one extra request goes out; at 10 ticks (about one second) the link is declared down and
        /// connected is cleared.
        /// </summary>
        void controlConnections()
        {
            if (checkUsb)
            {
                if (counterCyclesCheckUsb >= TIMEOUT_LINKDOWN_1S)
                {
                    disconnectDevice();
                    connected = false;
                    checkUsb = false;
                    counterCyclesCheckUsb = 0;
                }
                else if ((counterCyclesCheckUsb == (TIMEOUT_LINKDOWN_1S / 2)) & !receiveDescriptor)
                {
                    usbSendCommand(CMD_REQ_DESCRIPTOR, 0, 0);
                    counterCyclesCheckUsb++;
                }
                else
                {
                    counterCyclesCheckUsb++;
                    if (receiveDescriptor)
                    {
                        counterCyclesCheckUsb = 0;
                        receiveDescriptor = false;
                        usbSendCommand(CMD_REQ_DESCRIPTOR, 0, 0);
                    }
                }
            }
            else
            {
                checkUsb = true;
                counterCyclesCheckUsb = 0;
                usbSendCommand(CMD_REQ_DESCRIPTOR, 0, 0);
            }

            
        }


        /// <summary>
        /// Prepares a block erase in 8192-byte blocks, rounding up: the 8192-byte resource region
        /// at 0x0D6000 gives 1 block starting at block 107, and a 20000-byte length gives 3 blocks.
        /// Like write, it queues the first block and leaves blocksErase as the number still to
        /// follow.
        /// </summary>
        public void erase(AddressMap adr, uint lenght)
        {
            blocksErase = (lenght + 8191) / 8192;
            numStartblockErase = ((uint)adr >= 8192) ? (ushort)((uint)adr / 8192) : (ushort)0;
            metroProgressBar.Maximum = (int)blocksErase;
            metroProgressBar.Minimum = 0;
            metroProgressBar.Value = 0;
            isProcessErase = true;
            processRWEisComplete = false;
            timeoutProcess = false;
            counterCycles = 0;
            stateWriter = State_writer_t.WRITE_COMMAND_ERASE_BLOCK;
            // With one block this leaves zero, so the first acknowledgement ends the job.
            blocksErase--;
        }

        /// <summary>
        /// Checks filePnc and splits it into sections. The CRC32 of the whole buffer must equal its
        /// last four bytes, and byte 0 must be 0x7E. Byte 1 gives the section count, and each
        /// section is a tag byte, a four-byte size read with BitConverter, the data, then four more
        /// bytes that are skipped. Error codes shown to the user: 0xFF for a CRC mismatch, 1 for a
        /// missing start byte, 2 for a zero count, and 3 for a bad section.
        /// </summary>
        private int validateFile()
        {
            int result = VALID_FILE;
            bool firstPkg = true;
            uint sectionCount = 0;
            int errorCode = 0;
            uint sectionCounter = 0;
            crc32 crcService = new crc32();
            State_ValidFile_t state;

            uint crc = crcService.ComputeChecksum(this.filePnc);

            // Файл короче своей CRC проверку не проходит
            uint crcFile = (this.filePnc.Length >= 4) ? BitConverter.ToUInt32(this.filePnc, this.filePnc.Length - 4) : ~crc;

            // A CRC mismatch sends the first pass of the loop straight to FAILURE with code 0xFF.
            state = (crcFile == crc) ? State_ValidFile_t.SOF : State_ValidFile_t.FAILURE;
            errorCode = (state != State_ValidFile_t.FAILURE) ? 0 : 0xFF;

            for (int i = 0; i < this.filePnc.Length; i++)
            {
                switch (state)
                {
                    case State_ValidFile_t.SOF:
                        state = (this.filePnc[i] == SOF_PACKAGE_IDENTIFICATOR) ? State_ValidFile_t.SECTION_CONTROL : State_ValidFile_t.FAILURE;
                        errorCode = (state != State_ValidFile_t.FAILURE) ? 0 : 0x01;
                        break;

                    case State_ValidFile_t.SECTION_CONTROL:
                        if (firstPkg == true)
                        {
                            sectionCounter = this.filePnc[i];
                            // A section count of zero fails with code 2.
                            state = (sectionCounter != 0) ? State_ValidFile_t.SECTION_PARSE : State_ValidFile_t.FAILURE;
                            errorCode = (state != State_ValidFile_t.FAILURE) ? 0 : 0x02;
                            firstPkg = false;
                        }
                        else if ((sectionCounter == sectionCount))
                        {
                            state = State_ValidFile_t.FINISH;
                        }
                        else
                        {
                            state = State_ValidFile_t.SECTION_PARSE;
                            // i is stepped back so the loop's increment lands on the same byte
                            // again, which is the next tag. The control state only consumes a byte
                            // when the count is reached and it moves to FINISH.
                            i -= 1;
                        }
                        break;

                    case State_ValidFile_t.SECTION_PARSE:
                        SectionType sectionType = (SectionType)this.filePnc[i];
                        uint sectionSize;
                        byte[] buffer;
                        i += 1;
                        try
                        {
                            // A size that runs past the end of the file, or a size too large to
                            // allocate, throws in the copy or allocation below and is caught as
                            // code 3.
                            sectionSize = BitConverter.ToUInt32(this.filePnc, i);
                            i += 4;
                            buffer = new byte[sectionSize];
                            Array.Copy(this.filePnc, i, buffer, 0, sectionSize);
                            // Skips the data plus three bytes; the loop's own increment adds a
                            // fourth. For a 3-byte section whose tag is at index 2, the data sits
                            // at indexes 7 to 9 and the next tag is read at index 14.
                            i += (int)sectionSize + 3;
                            switch (sectionType)
                            {
                                // Each accepted tag ends in the shared Profiles case, which stores
                                // the section and counts it; the cases above only add a check or a
                                // prompt first.
                                case SectionType.BASIC:
                                    deviceMod = MOD_ID_BASIC;
                                    goto case SectionType.Profiles;

                                case SectionType.PRO:
                                    deviceMod = MOD_ID_PRO;
                                    // Cancelling the PRO warning rejects the file at once.
                                    if (MetroFramework.MetroMessageBox.Show(this, "Обновление версии \"ПРО\"\r\n" +
                                                                                "Зашифрована индивидуальным криптотокеном.\r\n" +
                                                                                "При попытке загрузки в другой прибор ничего хорошего не получится",
                                                                                "Внимание", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                                    {
                                        result = NOT_VALID;
                                        return result;
                                    }
                                    goto case SectionType.Profiles;

                                case SectionType.Version:
                                    string version = Encoding.UTF8.GetString(buffer);
                                    if (MetroFramework.MetroMessageBox.Show(this, "Загрузить ПО в эхолот: " + version,
                                                                                   "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                                    {
                                        result = NOT_VALID;
                                        return result;
                                    }
                                    goto case SectionType.Profiles;

                                case SectionType.VersionBoard:
                                    // A board version that differs in any of its three bytes
                                    // rejects the file with no option to go on.
                                    if ((versionBoard[0] != buffer[0]) | (versionBoard[1] != buffer[1]) | (versionBoard[2] != buffer[2]))
                                    {
                                        MetroFramework.MetroMessageBox.Show(this, "Данный файл обновления не подходит к текущей версии платы.\r\n" +
                                                                            "Подключите эхолот с версией платы: " +
                                                                            buffer[0] + "." + buffer[1] + "." + buffer[2] +
                                                                            " и повторите попытку.", "Внимание");
                                        result = NOT_VALID;
                                        return result;
                                    }
                                    goto case SectionType.Profiles;

                                case SectionType.DeviceId:
                                    // A different device id only warns; answering Yes continues
                                    // with the file.
                                    if (deviceId != buffer[0])
                                    {
                                        string txt = "Загруженный файл обновления предназначен для устройства " +
                                            "\"Эхолот " + ((Device_ID)buffer[0]).ToString() + "\" " +
                                            "и несовместим с подключенным устройством.\r\n" +
                                            "Повторно скачайте файл обновления для Вашего устройства с официального сайта и повторите попытку. \r\n" +
                                            "В случае повторной ситуации обратитесь в службу технической поддержки.";
                                        if (MetroFramework.MetroMessageBox.Show(this, txt, "Внимание", 
                                                                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                                        {
                                            result = NOT_VALID;
                                            return result;
                                        }
                                    }
                                    goto case SectionType.Profiles;

                                case SectionType.Profiles:
                                case SectionType.Palettes:
                                case SectionType.Themes:
                                case SectionType.Transducers:
                                case SectionType.Sense:
                                case SectionType.Power:
                                case SectionType.Service:
                                case SectionType.Logo:
                                case SectionType.Font:
                                case SectionType.CurrentState:
                                    sectionCount++;
                                    // A second section with the same tag throws here and fails the
                                    // file with code 3; Version, VersionBoard and DeviceId
                                    // sections are stored and counted like the rest.
                                    sections.Add(sectionType, buffer);
                                    errorCode = 0;
                                    break;

                                default:
                                    // An unknown tag fails the file through the catch below with
                                    // code 3.
                                    throw new Exception();
                            }
                        }
                        catch
                        {
                            errorCode = 3;
                        }

                        state = (errorCode == 0) ? State_ValidFile_t.SECTION_CONTROL : State_ValidFile_t.FAILURE;
                        break;

                    case State_ValidFile_t.FAILURE:
                        {
                            // Shown once: the failure result then breaks out of the loop.
                            MetroFramework.MetroMessageBox.Show(this, "При проверки файла произошла ошибка, код ошибки: " + errorCode.ToString(), "Ошибка");
                            result = NOT_VALID;
                            break;
                        }
                    case State_ValidFile_t.FINISH:
                        result = VALID_FILE;
                        break;


                }
                // Any failure drops the sections already collected, so updateFirmware never sees
                // part of a bad file.
                if (result == NOT_VALID)
                {
                    this.sections.Clear();
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Starts an update only for a file that passed validateFile, passing the firmware variant
        /// it found.
        /// </summary>
        private void checkAndUploadFw()
        {
            int res = validateFile();
            if (res == VALID_FILE)
            {
                updateFirmware(deviceMod);
            }
        }

        /// <summary>
        /// Loads a file from disk and, if the dialog was not cancelled, validates and installs it.
        /// </summary>
        private void metroButtonUpdateFW_Click_1(object sender, EventArgs e)
        {
            if (openWriteFile() == true)
            {
                checkAndUploadFw();
            }
        }

        /// <summary>
        /// Reports whether the last validated file had a section with tag id.
        /// </summary>
        public bool findSection(SectionType id)
        {
            bool res = false;
            foreach (KeyValuePair<SectionType, byte[]> item in this.sections)
            {
                if (item.Key == id)
                {
                    res = true;
                }
            }
            return res;
        }

        /// <summary>
        /// Builds the 8192-byte resource image. It starts from the region just read into
        /// resourceBuffer, lays each table section from the file over it at its ResourceOffsets
        /// position, then fixes the service page: it optionally stamps two marker words and
        /// rewrites that page's CRC32 into its last four bytes. Any copy error, such as a section
        /// running past the end of the image, returns false and updateFirmware exits.
        /// </summary>
        private bool impositionResource(byte[] buffer, bool setKeyUpdate)
        {
            bool res = true;
            try
            {
                // resource must already be an 8192-byte array; updateFirmware allocates it just
                // before this call.
                Array.Copy(this.resourceBuffer, 0, this.resource, 0, 0x2000);

                foreach (KeyValuePair<SectionType, byte[]> item in this.sections)
                {
                    switch (item.Key)
                    {
                        case SectionType.Profiles: 
                            Array.Copy(item.Value, 0, this.resource, (int)ResourceOffsets.USER_PROFILE, item.Value.Length);
                            break;
                        case SectionType.Palettes:
                            Array.Copy(item.Value, 0, this.resource, (int)ResourceOffsets.PALETTE_PROFILE, item.Value.Length);
                            break;
                        case SectionType.Themes:
                            Array.Copy(item.Value, 0, this.resource, (int)ResourceOffsets.MENU_THEMES, item.Value.Length);
                            break;
                        case SectionType.Transducers:
                            Array.Copy(item.Value, 0, this.resource, (int)ResourceOffsets.TRANSDUCERS, item.Value.Length);
                            break;
                        case SectionType.Sense:
                            Array.Copy(item.Value, 0, this.resource, (int)ResourceOffsets.TABLE_SENSE, item.Value.Length);
                            break;
                        case SectionType.Power:
                            Array.Copy(item.Value, 0, this.resource, (int)ResourceOffsets.TABLE_POWER, item.Value.Length);
                            break;
                        case SectionType.Service:
                            Array.Copy(item.Value, 0, this.resource, (int)ResourceOffsets.TABLE_SERVICE, item.Value.Length);
                            break;
                    }
                }

                // Изъять табличку
                byte[] resb = new byte[CommandFrame.DATA_COMMAND_LENGHT];
                // The service page is one frame page long, starting at TABLE_SERVICE.
                Array.Copy(this.resource, (int)ResourceOffsets.TABLE_SERVICE, resb, 0, CommandFrame.DATA_COMMAND_LENGHT);

                // Manual setKeyUpdate
                if (setKeyUpdate)
                {
                    // With setKeyUpdate, which updateFirmware passes as whether the file had a
                    // CurrentState section, 0xAABBCCDD goes into bytes 0 to 3 and 0xFFFFFFFF into
                    // bytes 488 to 491 of the page, in machine byte order.
                    byte[] key = BitConverter.GetBytes(0xAABBCCDD);
                    Array.Copy(key, 0, resb, 0, key.Length);
                    key = BitConverter.GetBytes(0xFFFFFFFF);
                    Array.Copy(key, 0, resb, 488, key.Length);
                }


                // Посчитать CRC
                crc32 crcService = new crc32();
                // The CRC is computed over the whole page, including its old last four bytes, and
                // then written over those four bytes.
                byte[] crc_c = crcService.ComputeChecksumBytes(resb);

                // Положить CRC.
                Array.Copy(crc_c, 0, resb, resb.Length - 4, 4);

                // Положить табличку
                Array.Copy(resb, 0, this.resource, (int)ResourceOffsets.TABLE_SERVICE, resb.Length);
            }
            catch
            {
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Called over and over by each wait in updateFirmware. At REPLY_CMD_HALF_TIMEOUT ticks
        /// with no reply it queues the current stage's command again, once, since counterCycles is
        /// moved past the mark. At TIMEOUT_PROCESS it sets timeoutProcess, records the stage in
        /// prevStage for the error code, and returns true so the wait ends.
        /// </summary>
        private bool handlerNotAnswerAndOneReplayCmd(ref Stage_update prevStage)
        {
            bool res = false;
            if (counterCycles >= TIMEOUT_PROCESS)
            {
                timeoutProcess = true;
                prevStage = stage;
                res = true;
            }
            else if (counterCycles == REPLY_CMD_HALF_TIMEOUT)
            {
                log.write("tim", "o");
                counterCycles++;
                // Повтор записи: данные той же страницы
                if (isProcessWrite && indexFilePnc >= CommandFrame.DATA_COMMAND_LENGHT)
                {
                    indexFilePnc -= CommandFrame.DATA_COMMAND_LENGHT;
                }
                // Erase, read and CRC requests need no rewinding, since their block or page
                // counters only move when a reply arrives.
                switch (stage)
                {
                    case Stage_update.EraseFw: stateWriter = State_writer_t.WRITE_COMMAND_ERASE_BLOCK; break;
                    case Stage_update.WriteFwPro: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_PRO; break;
                    case Stage_update.WriteFwBasic: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_BASIC; break;
                    case Stage_update.CheckCrc: stateWriter = State_writer_t.WRITE_COMMAND_CHECK_CRC; break;
                    case Stage_update.EraseLogo: stateWriter = State_writer_t.WRITE_COMMAND_ERASE_BLOCK; break;
                    case Stage_update.WriteLogo: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_RES; break;
                    case Stage_update.CheckLogo: stateWriter = State_writer_t.WRITE_COMMAND_CHECK_LOGO; break;
                    case Stage_update.EraseFont: stateWriter = State_writer_t.WRITE_COMMAND_ERASE_BLOCK; break;
                    case Stage_update.WriteFont: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_RES; break;
                    case Stage_update.CheckFont: stateWriter = State_writer_t.WRITE_COMMAND_CHECK_FONT; break;
                    case Stage_update.EraseState: stateWriter = State_writer_t.WRITE_COMMAND_ERASE_BLOCK; break;
                    case Stage_update.WriteState: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_RES; break;
                    case Stage_update.CheckState: stateWriter = State_writer_t.WRITE_COMMAND_CHECK_CURST; break;
                    case Stage_update.ReadRes: stateWriter = State_writer_t.WRITE_COMMAND_READ_PAGES; break;
                    case Stage_update.EraseRes: stateWriter = State_writer_t.WRITE_COMMAND_ERASE_BLOCK; break;
                    case Stage_update.WriteRes: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_RES; break;
                    case Stage_update.RunBoot: stateWriter = State_writer_t.WRITE_COMMAND_WRITE_PAGES_RES; break;
                    case Stage_update.Exit: break;
                }
            }
            return res;
        }

        /// <summary>
        /// Runs the whole update on the UI thread as a loop over stage. Each stage starts an
        /// operation and awaits a worker task that spins until commandHandler finishes it, the link
        /// drops, or the timeout helper fires; the next stage then depends on which sections the
        /// file had. A firmware CRC failure ends the update. A failed logo, font or state check is
        /// retried once without asking, then offered as abort, retry or ignore. WriteRes leads to
        /// RunBoot only while prevFileValidate is set.
        /// </summary>
        private async void updateFirmware(byte mod)
        {
            stage = Stage_update.EraseFw;
            bool status = true;
            bool logoIsPresent = false;
            bool fontIsPresent = false;
            bool currentStateIsPresent = false;
            bool presentSections = false;
            bool firmwareIsPresent = false;
            DialogResult answer;
            bool prevFileValidate = false;

            // Copies the firmware out of the BASIC or PRO section and notes which groups of
            // sections are present.
            foreach (KeyValuePair<SectionType, byte[]> item in this.sections)
            {
                switch (item.Key)
                {
                    case SectionType.BASIC: 
                    case SectionType.PRO:
                        this.lenghtFw = item.Value.Length;
                        this.firmware = new byte[this.lenghtFw];
                        Array.Copy(item.Value, this.firmware, this.lenghtFw);
                        firmwareIsPresent = true;
                        break;
                    case SectionType.Profiles:
                    case SectionType.Palettes:
                    case SectionType.Themes:
                    case SectionType.Transducers:
                    case SectionType.Sense:
                    case SectionType.Power:
                    case SectionType.Service:
                        presentSections = true;
                        break;
                    case SectionType.Logo: logoIsPresent = true; break;
                    case SectionType.Font: fontIsPresent = true; break;
                    case SectionType.CurrentState: currentStateIsPresent = true; break;
                }
            }

            // Stage recorded by the timeout helper and shown as the numeric error code, for
            // example 2 for WriteFwBasic.
            Stage_update prevExitStage = Stage_update.EraseFw;
            metroButtonUpdateFW.Enabled = false;
            toolStripMenuItemReqKey.Enabled = false;
            metroButtonDownloadFW.Enabled = false;
            enableCycleCounter = true;
            counterCycles = 0;
            // Blocks the keep-alive descriptor requests, which would otherwise be sent between
            // update frames.
            lockReqDescr = true;
            numStagesUpdate = 0;
            cntStagesUpdate = 1;

            // For example, a file with firmware and table sections gives 3 + 4 = 7 stages;
            // Version, VersionBoard and DeviceId sections add none.
            if (firmwareIsPresent)     numStagesUpdate += 3;
            if (logoIsPresent)         numStagesUpdate += 3;
            if (fontIsPresent)         numStagesUpdate += 3;
            if (currentStateIsPresent) numStagesUpdate += 3;
            if (presentSections)       numStagesUpdate += 4;            

            while (status)
            {
                // A dropped link ends the update with a message instead of waiting for the
                // timeout.
                if (!this.connected)
                {
                        MetroFramework.MetroMessageBox.Show(this, "Во время процесса обновления произошёл разрыв соединения.\r\nВыполните подключение к компьютеру и повторите попытку.", "Ошибка");
                        break;
                }
                Thread.Sleep(10);
                switch (this.stage)
                {
                    case Stage_update.EraseFw:
                        // With no firmware the first stage erases nothing and only chooses where
                        // to start; with no sections at all it goes straight to Exit.
                        if (firmwareIsPresent)
                        {
                            erase(AddressMap.firmware, (uint)this.lenghtFw);
                            await Task.Run(() =>
                            {
                                while ((isProcessErase == true) && (processRWEisComplete == false) && (connected == true))
                                {
                                    if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                    {
                                        break;
                                    }
                                }
                            });
                            if (timeoutProcess)
                            {
                                break;
                            }
                            cntStagesUpdate++;
                            // The firmware variant from validateFile picks which write command
                            // carries the pages.
                            stage = (mod == MOD_ID_PRO) ? Stage_update.WriteFwPro : Stage_update.WriteFwBasic;
                        }
                        else if (logoIsPresent)
                        {
                            stage = Stage_update.EraseLogo;
                        }
                        else if (fontIsPresent)
                        {
                            stage = Stage_update.EraseFont;
                        }
                        else if (currentStateIsPresent)
                        {
                            stage = Stage_update.EraseState;
                        }
                        else if (presentSections)
                        {
                            stage = Stage_update.ReadRes;
                        }
                        else
                        {
                            stage = Stage_update.Exit;
                        }
                        break;
                    case Stage_update.WriteFwPro:
                    case Stage_update.WriteFwBasic:
                        // write reads its pages from firmware, starting at the firmware address.
                        write(AddressMap.firmware, (uint)this.lenghtFw, stage);
                        await Task.Run(() =>
                        {
                            while ((isProcessWrite == true) && (processRWEisComplete == false) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });
                        if (timeoutProcess)
                        {
                            break;
                        }
                        cntStagesUpdate++;
                        stage = Stage_update.CheckCrc;
                        break;
                    case Stage_update.CheckCrc:
                        // The verdict is cleared first so a stale pass from an earlier run cannot
                        // count.
                        this.CrcFirmwareIsOk = false;
                        stateWriter = State_writer_t.WRITE_COMMAND_CHECK_CRC;
                        this.waitFlagCrcValid = true;
                        await Task.Run(() =>
                        {
                            while ((this.waitFlagCrcValid == true) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });
                        if (timeoutProcess)
                        {
                            break;
                        }
                        cntStagesUpdate++;
                        // A passing firmware CRC sets prevFileValidate, which allows the reboot at
                        // the end, and moves on to the first remaining group.
                        if (this.CrcFirmwareIsOk)
                        {
                            prevFileValidate = true;
                            if (logoIsPresent)
                            {
                                stage = Stage_update.EraseLogo;                                
                            }
                            else
                            {
                                if (fontIsPresent)
                                {
                                    stage = Stage_update.EraseFont;                                    
                                }
                                else
                                {
                                    if (currentStateIsPresent)
                                    {
                                        stage = Stage_update.EraseState;                                        
                                    }
                                    else
                                    {
                                        stage = Stage_update.ReadRes;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A firmware CRC failure ends the update without a reboot or further
                            // writes.
                            MetroFramework.MetroMessageBox.Show(this, "Загружаемый файл не прошёл проверку на подлинность.", "Ошибка контрольной суммы");
                            stage = Stage_update.Exit;
                        }
                        break;
                    case Stage_update.EraseLogo:
                        // The erase length is the section length, rounded up to whole 8192-byte
                        // blocks.
                        erase(AddressMap.logo, (uint)this.sections[SectionType.Logo].Length);
                        await Task.Run(() =>
                        {
                            while ((isProcessErase == true) && (processRWEisComplete == false) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });
                        if (timeoutProcess)
                        {
                            break;
                        }
                        cntStagesUpdate++;
                        stage = Stage_update.WriteLogo;
                        break;
                    case Stage_update.WriteLogo:
                        int logoLenght = this.sections[SectionType.Logo].Length;
                        // resource is replaced with a copy of the section so the WRITE_PAGES_RES
                        // frames send logo data from offset 0.
                        this.resource = new byte[logoLenght];
                        Array.Copy(this.sections[SectionType.Logo], 0, this.resource, 0, logoLenght);
                        write(AddressMap.logo, (uint)logoLenght, stage);
                        await Task.Run(() =>
                        {
                            while ((isProcessWrite == true) && (processRWEisComplete == false) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });
                        if (timeoutProcess)
                        {
                            break;
                        }
                        cntStagesUpdate++;
                        stage = Stage_update.CheckLogo;
                        break;
                    case Stage_update.CheckLogo:
                        this.CrcSectionIsOk = false;
                        stateWriter = State_writer_t.WRITE_COMMAND_CHECK_LOGO;
                        this.waitFlagCrcValid = true;
                        await Task.Run(() =>
                        {
                            while ((this.waitFlagCrcValid == true) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });

                        // A timed-out check is treated as a pass, with a beep as the only sign.
                        if (timeoutProcess)
                        {
                            timeoutProcess = false;
                            this.CrcSectionIsOk = true;
                            System.Media.SystemSounds.Beep.Play();
                        }

                        if (this.CrcSectionIsOk)
                        {
                            if (fontIsPresent)
                            {
                                stage = Stage_update.EraseFont;                                
                            }
                            else
                            {
                                if (currentStateIsPresent)
                                {
                                    stage = Stage_update.EraseState;                                    
                                }
                                else
                                {
                                    stage = Stage_update.ReadRes;
                                }
                            }
                            cntStagesUpdate++;
                        }
                        else
                        {
                            // prevFileValidate decides between asking the user and a silent retry:
                            // a cleared flag means this section has not been retried yet.
                            if (prevFileValidate)
                            {
                                answer = MetroFramework.MetroMessageBox.Show(this, "Ресурс логотипа начального экрана не прошёл проверку целостности.\r\n",
                                                                                   "Ошибка загрузки ресурса", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Question);
                                if (answer == DialogResult.Abort)
                                {
                                    this.stage = Stage_update.Exit;
                                    prevFileValidate = false;
                                }
                                else if (answer == DialogResult.Retry)
                                {
                                    this.stage = Stage_update.EraseLogo;
                                    // The stage counter steps back over the three logo stages so
                                    // the label counts them again.
                                    cntStagesUpdate -= 3;
                                    prevFileValidate = true;
                                }
                                else if (answer == DialogResult.Ignore)
                                {
                                    if (fontIsPresent)
                                    {
                                        stage = Stage_update.EraseFont;
                                    }
                                    else
                                    {
                                        if (currentStateIsPresent)
                                        {
                                            stage = Stage_update.EraseState;                                            
                                        }
                                        else
                                        {
                                            stage = Stage_update.ReadRes;
                                        }
                                    }
                                    cntStagesUpdate++;
                                    prevFileValidate = false;
                                }
                            }
                            else
                            {
                                // First failure: retry erase, write and check without asking, and
                                // set the flag so a second failure prompts the user.
                                System.Media.SystemSounds.Beep.Play();
                                stage = Stage_update.EraseLogo;
                                cntStagesUpdate -= 3;
                                prevFileValidate = true;
                            }
                        }
                        break;
                    case Stage_update.EraseFont:
                        erase(AddressMap.font, (uint)this.sections[SectionType.Font].Length);
                        await Task.Run(() =>
                        {
                            while ((isProcessErase == true) && (processRWEisComplete == false) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });
                        if (timeoutProcess)
                        {
                            break;
                        }
                        cntStagesUpdate++;
                        stage = Stage_update.WriteFont;
                        break;
                    case Stage_update.WriteFont:
                        int fontLenght = this.sections[SectionType.Font].Length;
                        this.resource = new byte[fontLenght];
                        Array.Copy(this.sections[SectionType.Font], 0, this.resource, 0, fontLenght);
                        write(AddressMap.font, (uint)fontLenght, stage);
                        await Task.Run(() =>
                        {
                            while ((isProcessWrite == true) && (processRWEisComplete == false) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });
                        if (timeoutProcess)
                        {
                            break;
                        }
                        cntStagesUpdate++;
                        stage = Stage_update.CheckFont;
                        break;
                    case Stage_update.CheckFont:
                        this.CrcSectionIsOk = false;
                        stateWriter = State_writer_t.WRITE_COMMAND_CHECK_FONT;
                        this.waitFlagCrcValid = true;
                        await Task.Run(() =>
                        {
                            while ((this.waitFlagCrcValid == true) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });

                        if (timeoutProcess)
                        {
                            timeoutProcess = false;
                            this.CrcSectionIsOk = true;
                            System.Media.SystemSounds.Beep.Play();                           
                        }

                        if (this.CrcSectionIsOk)
                        {                            
                            if (currentStateIsPresent)
                            {
                                stage = Stage_update.EraseState;
                            }
                            else
                            {
                                stage = Stage_update.ReadRes;
                            }
                            cntStagesUpdate++;
                        }
                        else
                        {
                            if (prevFileValidate)
                            {
                                answer = MetroFramework.MetroMessageBox.Show(this, "Ресурс языковых пакетов не прошёл проверку целостности.\r\n", 
                                                                                   "Ошибка загрузки ресурса", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Question);
                                if (answer == DialogResult.Abort)
                                {
                                    this.stage = Stage_update.Exit;
                                    prevFileValidate = false;
                                }
                                else if (answer == DialogResult.Retry)
                                {
                                    this.stage = Stage_update.EraseFont;
                                    cntStagesUpdate -= 3;
                                    prevFileValidate = true;
                                }
                                else if (answer == DialogResult.Ignore)
                                {
                                    if (currentStateIsPresent)
                                    {
                                        stage = Stage_update.EraseState;
                                    }
                                    else
                                    {
                                        stage = Stage_update.ReadRes;
                                    }
                                    cntStagesUpdate++;
                                    prevFileValidate = false;
                                }
                            }
                            else
                            {
                                System.Media.SystemSounds.Beep.Play();
                                stage = Stage_update.EraseFont;
                                cntStagesUpdate -= 3;
                                prevFileValidate = true;
                            }
                        }
                        break;
                    case Stage_update.EraseState:
                        erase(AddressMap.currentState, (uint)this.sections[SectionType.CurrentState].Length);
                        await Task.Run(() =>
                        {
                            while ((isProcessErase == true) && (processRWEisComplete == false) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });
                        if (timeoutProcess)
                        {
                            break;
                        }
                        cntStagesUpdate++;
                        stage = Stage_update.WriteState;
                        break;
                    case Stage_update.WriteState:
                        int currentStateLenght = this.sections[SectionType.CurrentState].Length;
                        this.resource = new byte[currentStateLenght];
                        Array.Copy(this.sections[SectionType.CurrentState], 0, this.resource, 0, currentStateLenght);
                        write(AddressMap.currentState, (uint)currentStateLenght, stage);
                        await Task.Run(() =>
                        {
                            while ((isProcessWrite == true) && (processRWEisComplete == false) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });
                        if (timeoutProcess)
                        {
                            break;
                        }
                        cntStagesUpdate++;
                        stage = Stage_update.CheckState;
                        break;
                    case Stage_update.CheckState:
                        this.CrcSectionIsOk = false;
                        stateWriter = State_writer_t.WRITE_COMMAND_CHECK_CURST;
                        this.waitFlagCrcValid = true;
                        await Task.Run(() =>
                        {
                            while ((this.waitFlagCrcValid == true) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });

                        if (timeoutProcess)
                        {
                            timeoutProcess = false;
                            this.CrcSectionIsOk = true;
                            System.Media.SystemSounds.Beep.Play();
                        }

                        if (this.CrcSectionIsOk)
                        {
                            stage = Stage_update.ReadRes;
                            cntStagesUpdate++;
                        }
                        else
                        {
                            if (prevFileValidate)
                            {
                                answer = MetroFramework.MetroMessageBox.Show(this, "Ресурс значений настроек по-умолчанию не прошёл проверку целостности.\r\n",
                                                                                   "Ошибка загрузки ресурса", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Question);
                                if (answer == DialogResult.Abort)
                                {
                                    this.stage = Stage_update.Exit;
                                    prevFileValidate = false;
                                }
                                else if (answer == DialogResult.Retry)
                                {
                                    this.stage = Stage_update.EraseState;
                                    cntStagesUpdate -= 3;
                                    prevFileValidate = true;
                                }
                                else if (answer == DialogResult.Ignore)
                                {
                                    this.stage = Stage_update.ReadRes;
                                    prevFileValidate = false;
                                    cntStagesUpdate++;
                                }
                            }
                            else
                            {
                                System.Media.SystemSounds.Beep.Play();
                                stage = Stage_update.EraseState;
                                cntStagesUpdate -= 3;
                                prevFileValidate = true;
                            }
                        }
                        break;
                    case Stage_update.ReadRes:
                        // Reads the whole 8192-byte resource region into resourceBuffer so
                        // impositionResource can keep the tables the file does not replace.
                        read(AddressMap.resource, 0x2000 /*8192*/);
                        await Task.Run(() =>
                        {
                            while ((isProcessRead == true) && (processRWEisComplete == false) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });
                        if (timeoutProcess)
                        {
                            break;
                        }
                        cntStagesUpdate++;
                        // A fresh 8192-byte image for impositionResource to fill; WriteRes later
                        // sends it.
                        this.resource = new byte[8192];
                        // The CurrentState section's presence decides whether the service page
                        // gets its markers.
                        if (this.impositionResource(resourceBuffer, currentStateIsPresent))
                        {
                            stage = Stage_update.EraseRes;
                        }
                        else
                        {
                            MetroFramework.MetroMessageBox.Show(this, "При попытке обновления ресурсов произошла ошибка.", "Ошибка");
                            stage = Stage_update.Exit;
                        }
                        break;
                    case Stage_update.EraseRes:
                        erase(AddressMap.resource, 0x2000 /*8192*/);
                        await Task.Run(() =>
                        {
                            while ((isProcessErase == true) && (processRWEisComplete == false) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });
                        if (timeoutProcess)
                        {
                            break;
                        }
                        cntStagesUpdate++;
                        stage = Stage_update.WriteRes;
                        break;
                    case Stage_update.WriteRes:
                        write(AddressMap.resource, 0x2000 /*8192*/, stage);
                        await Task.Run(() =>
                        {
                            while ((isProcessWrite == true) && (processRWEisComplete == false) && (connected == true))
                            {
                                if (handlerNotAnswerAndOneReplayCmd(ref prevExitStage))
                                {
                                    break;
                                }
                            }
                        });
                        if (timeoutProcess)
                        {
                            break;
                        }
                        cntStagesUpdate++;
                        // Reboot only when prevFileValidate is still set; after an Ignore the
                        // update ends without it.
                        if (prevFileValidate)
                        {
                            stage = Stage_update.RunBoot;
                        }
                        else
                        {
                            stage = Stage_update.Exit;
                        }
                        break;
                    case Stage_update.RunBoot:
                        // The reboot command is queued and the loop ends at the next pass without
                        // waiting for a reply.
                        stateWriter = State_writer_t.WRITE_COMMAND_RUNBOOT;
                        stage = Stage_update.Exit;
                        this.cntStagesUpdate++;
                        break;
                    case Stage_update.Exit:
                        status = false;
                        break;
                }
                log.write("state", stage.ToString());
                // Every timeout that was not cleared by a section check lands here: job flags are
                // dropped, the loop ends, and the message shows the numeric stage recorded by the
                // helper.
                if (timeoutProcess)
                {
                    isProcessErase = false;
                    isProcessRead = false;
                    isProcessWrite = false;
                    processRWEisComplete = true;
                    status = false;
                    MetroFramework.MetroMessageBox.Show(this, "Превышен лимит ожидания ответа от устройства. Код ошибки: " + (int)prevExitStage + "\r\n" +
                                                              "Возможные решения:\r\n" +
                                                              "1) Перезагрузите эхолот\r\n" +
                                                              "2) Проверьте подключение эхолота к ПК\r\n" +
                                                              "3) Повторите попытку",
                                                                      "Ошибка");
                    log.write("exit", "to");
                }
            }
            // Reached on every exit from the loop: the tick count stops and the controls and
            // keep-alive come back.
            log.finalize();
            enableCycleCounter = false;
            metroButtonUpdateFW.Enabled = true;
            toolStripMenuItemReqKey.Enabled = true;

            metroButtonDownloadFW.Enabled = true;
            lockReqDescr = false;
        }

        private void Main_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Prepares a page read into a new resourceBuffer of the given length. Unlike write, the
        /// page count is not rounded up, so any remainder past the last whole page is not read. It
        /// queues the first page and leaves pagesRead as the number still to follow.
        /// </summary>
        public void read(AddressMap adr, uint lenght)
        {
            // The 8192-byte resource region divides into whole pages, and the buffer holds exactly
            // those pages.
            pagesRead = lenght / CommandFrame.DATA_COMMAND_LENGHT;
            numStartPageRead = ((uint)adr >= CommandFrame.DATA_COMMAND_LENGHT) ? (ushort)((uint)adr / CommandFrame.DATA_COMMAND_LENGHT) : (ushort)0;
            resourceBuffer = new byte[lenght];
            resourceByteCounter = 0;
            metroProgressBar.Maximum = (int)pagesRead;
            metroProgressBar.Minimum = 0;
            metroProgressBar.Value = 0;
            isProcessRead = true;
            processRWEisComplete = false;
            firstOpenFile = true;
            timeoutProcess = false;
            counterCycles = 0;
            stateWriter = State_writer_t.WRITE_COMMAND_READ_PAGES;
            pagesRead--;
        }

        /// <summary>
        /// Asks the device for its key, if connected, and hands the wait and the save to
        /// waitForKeyUpdate.
        /// </summary>
        private void toolStripMenuItemReqKey_Click(object sender, EventArgs e)
        {
            if (connected)
            {
                keyUpdate = false;
                usbSendCommand(CMD_REQ_KEY, 0, 0);
                waitForKeyUpdate();
            }
            else
            {
                MetroFramework.MetroMessageBox.Show(this, "Подключите эхолот и повторите попытку", "Внимание");
            }
        }

        /// <summary>
        /// Waits on a worker task for keyUpdate, up to about two seconds (twenty 100 ms sleeps). It
        /// then offers to save the 64 key bytes to a .key file named after the device id, or shows
        /// the connect message when no key arrived.
        /// </summary>
        public async void waitForKeyUpdate()
        {
            int timeout = 20;
            await Task.Run(() =>
            {
                while (!keyUpdate)
                {
                    Thread.Sleep(100);
                    if (--timeout == 0)
                    {
                        break;
                    }
                }
            });
            if (!keyUpdate)
            {
                MetroFramework.MetroMessageBox.Show(this, "Подключите эхолот и повторите попытку", "Внимание");
                return;
            }

            SaveFileDialog saveFileDialog = new SaveFileDialog()
            {
                FileName = "Криптотокен " + ((Device_ID)deviceId).ToString(),
                Filter = "PC81 files (*.key)|*.key"
            };

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                firstOpenFile = true;
                saveReadDataToFile(publicKey, publicKey.Length, saveFileDialog.FileName);
                MetroFramework.MetroMessageBox.Show(this, "Индивидуальный криптотокен успешно сохранен", "Готово");
            }
        }

        /// <summary>
        /// Shows a busy label on the download button until downloadIsOK is set, polling every 10 ms
        /// on a worker task, then restores the button.
        /// </summary>
        private async void spinnerWaitSaveFileNetwork()
        {
            string btnText = metroButtonDownloadFW.Text;
            metroButtonDownloadFW.Text = "Идет загрузка...";
            metroButtonDownloadFW.Theme = MetroFramework.MetroThemeStyle.Light;
            await Task.Run(() =>
            {
                while (!downloadIsOK)
                {
                    Thread.Sleep(10);
                }
            });
            metroButtonDownloadFW.Text = btnText;
            metroButtonDownloadFW.Theme = MetroFramework.MetroThemeStyle.Dark;
        }       

        /// <summary>
        /// Fetches a text file from the configured update server naming the latest update and asks
        /// whether to download it. It then downloads that file and offers to save it. If a device
        /// is connected and has answered a descriptor, it loads the file as filePnc and runs the
        /// same validate-and-update path as a file from disk.
        /// </summary>
        private void metroButtonDownloadFW_Click(object sender, EventArgs e)
        {
            bool itsOk = false;
            string fileName = "";
            System.Net.WebClient wClient = new System.Net.WebClient();
            try
            {
                downloadIsOK = false;
                spinnerWaitSaveFileNetwork();
                // The version file is saved in the current directory, read, then deleted.
                fileName = Directory.GetCurrentDirectory() + "\\" + "latest_verison.txt";
                wClient.DownloadFile(Settings.Default.UpdateServer + "latest_version.txt", fileName);
                itsOk = true;
            }
            catch
            {
                downloadIsOK = true;
                MetroFramework.MetroMessageBox.Show(this, "Проверьте подключение к интернету", "Не удалось скачать файл");
            }

            if (itsOk)
            {
                string latestVersion = File.ReadAllText(fileName);
                File.Delete(fileName);
                // The text must end in .pnc; it serves both as the remote file name and, without
                // its last four characters, as the version shown.
                if (latestVersion.EndsWith(".pnc"))
                {
                    string fwVer = latestVersion.Substring(0, latestVersion.Length - 4);
                    if (MetroFramework.MetroMessageBox.Show(this, "Актуальная версия ПО на сайте: " + fwVer +
                                                               "\r\nДля её скачивания нажмите \"Ок\".",
                                                               "Уведомление", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                    {
                        try
                        {                            
                            // The server-supplied name goes through pathInsideFolder, which throws
                            // for any name that would land outside the current directory; the
                            // catch below reports that like a missing file.
                            fileName = pathInsideFolder(Directory.GetCurrentDirectory(), latestVersion);
                            wClient.DownloadFile(Settings.Default.UpdateServer + latestVersion, fileName);

                            byte[] fileFw = File.ReadAllBytes(fileName);
                            File.Delete(fileName);

                            SaveFileDialog saveFileDialog = new SaveFileDialog()
                            {
                                FileName = latestVersion,
                                Filter = "PC81 files (*.pnc)|*.pnc"
                            };

                            if (saveFileDialog.ShowDialog() == DialogResult.OK)
                            {
                                firstOpenFile = true;
                                saveReadDataToFile(fileFw, fileFw.Length, saveFileDialog.FileName);
                                MetroFramework.MetroMessageBox.Show(this, "Файл обновления ПО успешно сохранен.", "Готово");
                            }

                            // Set before the update starts so the button returns to normal during
                            // it.
                            downloadIsOK = true;
                            if (connected == true && descriptorOk == true) 
                            {
                                this.filePnc = fileFw;
                                this.sections.Clear();
                                checkAndUploadFw();
                            }                                                        
                        }
                        catch
                        {
                            downloadIsOK = true;
                            MetroFramework.MetroMessageBox.Show(this, "Запрашиваемый файл не найден, попробуйте скачать файл позже или обратитесь в службу технической поддержки.", "Ошибка");
                        }
                    }
                    else
                    {
                        downloadIsOK = true;
                    }
                }
            }
            wClient.Dispose();
        }

        /// <summary>
        /// Resolves name against baseFolder and returns the full path only when it lies strictly
        /// inside it, comparing without regard to case. For base C:\app, the name ..\x.pnc resolves
        /// to C:\x.pnc, fails the prefix test and throws IOException, as does a name that resolves
        /// to the base folder itself.
        /// </summary>
        private static string pathInsideFolder(string baseFolder, string name)
        {
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(fullBase, name));
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase) || fullPath.Length == fullBase.Length)
            {
                throw new IOException();
            }
            return fullPath;
        }

        /// <summary>
        /// Opens the palette editor or brings the open one forward, so at most one exists.
        /// </summary>
        private void EditPaletteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (editorPalette == null)
            {
                editorPalette = new Editor();
                editorPalette.FormClosed += new FormClosedEventHandler(Editor_FormClosed);
                editorPalette.Show();
            }
            else
            {
                editorPalette.Focus();
            }
        }

        /// <summary>
        /// Disposes the closed editor and clears the field so the menu item creates a new one next
        /// time.
        /// </summary>
        void Editor_FormClosed(object sender, FormClosedEventArgs e)
        {
            editorPalette.Dispose();
            editorPalette = null;
        }

        void EditorMenu_FormClosed(object sender, FormClosedEventArgs e)
        {
            editorMenu.Dispose();
            editorMenu = null;
        }

        private void EditorMenuToolStrip_Click(object sender, EventArgs e)
        {
            if(editorMenu == null)
            {
                editorMenu = new EditorMenu();
                editorMenu.FormClosed += new FormClosedEventHandler(EditorMenu_FormClosed);
                editorMenu.Show();
            }
            else
            {
                editorMenu.Focus();
            }
        }

        /// <summary>
        /// Disposes the designer container, which also holds the timer and the context menus.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls created and wired by InitializeComponent.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private MetroFramework.Controls.MetroLink metroLinkAbout;
        private MetroFramework.Controls.MetroLink metroLinkFile;
        private MetroFramework.Controls.MetroContextMenu metroContextMenuFile;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemExit;
        private MetroFramework.Controls.MetroContextMenu metroContextMenuAbout;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemAbout;
        public MetroFramework.Components.MetroStyleManager metroStyleManager;
        private MetroFramework.Controls.MetroCheckBox indicatorConnect;
        private MetroFramework.Controls.MetroProgressBar metroProgressBar;
        private MetroFramework.Controls.MetroLabel metroLabelVersionPC81;
        private System.Windows.Forms.Timer timer;
        private MetroFramework.Controls.MetroLabel metroLabelProgressBar;
        private MetroFramework.Controls.MetroButton metroButtonUpdateFW;
        private MetroFramework.Controls.MetroButton metroButtonDownloadFW;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemReqKey;
        private System.Windows.Forms.ToolStripMenuItem EditPaletteToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem EditorMenuToolStrip;

        #region INITIALIZE_COMPONENTS
        /// <summary>
        /// Creates and places the controls and hooks their events. The timer's Tick goes to
        /// timer_Tick with the default interval left unchanged, and the update button and key menu
        /// item start hidden or disabled until connectedDevice enables them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.metroLinkAbout = new MetroFramework.Controls.MetroLink();
            this.metroLinkFile = new MetroFramework.Controls.MetroLink();
            this.metroContextMenuFile = new MetroFramework.Controls.MetroContextMenu(this.components);
            this.toolStripMenuItemReqKey = new System.Windows.Forms.ToolStripMenuItem();
            this.EditPaletteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.EditorMenuToolStrip = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.metroContextMenuAbout = new MetroFramework.Controls.MetroContextMenu(this.components);
            this.toolStripMenuItemAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.metroStyleManager = new MetroFramework.Components.MetroStyleManager(this.components);
            this.metroButtonUpdateFW = new MetroFramework.Controls.MetroButton();
            this.metroLabelVersionPC81 = new MetroFramework.Controls.MetroLabel();
            this.metroProgressBar = new MetroFramework.Controls.MetroProgressBar();
            this.indicatorConnect = new MetroFramework.Controls.MetroCheckBox();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.metroLabelProgressBar = new MetroFramework.Controls.MetroLabel();
            this.metroButtonDownloadFW = new MetroFramework.Controls.MetroButton();
            this.metroContextMenuFile.SuspendLayout();
            this.metroContextMenuAbout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.metroStyleManager)).BeginInit();
            this.SuspendLayout();
            // 
            // metroLinkAbout
            // 
            this.metroLinkAbout.FontWeight = MetroFramework.MetroLinkWeight.Regular;
            this.metroLinkAbout.Location = new System.Drawing.Point(357, 5);
            this.metroLinkAbout.Name = "metroLinkAbout";
            this.metroLinkAbout.Size = new System.Drawing.Size(53, 23);
            this.metroLinkAbout.TabIndex = 6;
            this.metroLinkAbout.Text = "Справка";
            this.metroLinkAbout.Theme = MetroFramework.MetroThemeStyle.Dark;
            this.metroLinkAbout.UseSelectable = true;
            this.metroLinkAbout.Click += new System.EventHandler(this.metroLinkAbout_Click);
            // 
            // metroLinkFile
            // 
            this.metroLinkFile.FontWeight = MetroFramework.MetroLinkWeight.Regular;
            this.metroLinkFile.Location = new System.Drawing.Point(298, 5);
            this.metroLinkFile.Name = "metroLinkFile";
            this.metroLinkFile.Size = new System.Drawing.Size(53, 23);
            this.metroLinkFile.TabIndex = 7;
            this.metroLinkFile.Text = "Файл";
            this.metroLinkFile.Theme = MetroFramework.MetroThemeStyle.Dark;
            this.metroLinkFile.UseSelectable = true;
            this.metroLinkFile.Click += new System.EventHandler(this.metroLinkFile_Click);
            // 
            // metroContextMenuFile
            // 
            this.metroContextMenuFile.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.metroContextMenuFile.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemReqKey,
            this.EditPaletteToolStripMenuItem,
            this.EditorMenuToolStrip,
            this.toolStripMenuItemExit});
            this.metroContextMenuFile.Name = "metroContextMenuFile";
            this.metroContextMenuFile.Size = new System.Drawing.Size(299, 92);
            this.metroContextMenuFile.Style = MetroFramework.MetroColorStyle.Blue;
            this.metroContextMenuFile.Theme = MetroFramework.MetroThemeStyle.Dark;
            // 
            // toolStripMenuItemReqKey
            // 
            this.toolStripMenuItemReqKey.Enabled = false;
            this.toolStripMenuItemReqKey.Name = "toolStripMenuItemReqKey";
            this.toolStripMenuItemReqKey.Size = new System.Drawing.Size(298, 22);
            this.toolStripMenuItemReqKey.Text = "Получить индивидуальный криптотокен";
            this.toolStripMenuItemReqKey.Click += new System.EventHandler(this.toolStripMenuItemReqKey_Click);
            // 
            // EditPaletteToolStripMenuItem
            // 
            this.EditPaletteToolStripMenuItem.Name = "EditPaletteToolStripMenuItem";
            this.EditPaletteToolStripMenuItem.Size = new System.Drawing.Size(298, 22);
            this.EditPaletteToolStripMenuItem.Text = "Редактор палитр";
            this.EditPaletteToolStripMenuItem.Click += new System.EventHandler(this.EditPaletteToolStripMenuItem_Click);
            // 
            // EditorMenuToolStrip
            // 
            this.EditorMenuToolStrip.Name = "EditorMenuToolStrip";
            this.EditorMenuToolStrip.Size = new System.Drawing.Size(298, 22);
            this.EditorMenuToolStrip.Text = "Редактор темы меню";
            this.EditorMenuToolStrip.Click += new System.EventHandler(this.EditorMenuToolStrip_Click);
            // 
            // toolStripMenuItemExit
            // 
            this.toolStripMenuItemExit.Name = "toolStripMenuItemExit";
            this.toolStripMenuItemExit.Size = new System.Drawing.Size(298, 22);
            this.toolStripMenuItemExit.Text = "Выход";
            this.toolStripMenuItemExit.Click += new System.EventHandler(this.toolStripMenuItemExit_Click);
            // 
            // metroContextMenuAbout
            // 
            this.metroContextMenuAbout.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.metroContextMenuAbout.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemAbout});
            this.metroContextMenuAbout.Name = "metroContextMenuFile";
            this.metroContextMenuAbout.Size = new System.Drawing.Size(150, 26);
            this.metroContextMenuAbout.Style = MetroFramework.MetroColorStyle.Blue;
            this.metroContextMenuAbout.Theme = MetroFramework.MetroThemeStyle.Dark;
            // 
            // toolStripMenuItemAbout
            // 
            this.toolStripMenuItemAbout.Name = "toolStripMenuItemAbout";
            this.toolStripMenuItemAbout.Size = new System.Drawing.Size(149, 22);
            this.toolStripMenuItemAbout.Text = "О программе";
            this.toolStripMenuItemAbout.Click += new System.EventHandler(this.toolStripMenuItemAbout_Click);
            // 
            // metroStyleManager
            // 
            this.metroStyleManager.Owner = this;
            this.metroStyleManager.Theme = MetroFramework.MetroThemeStyle.Dark;
            // 
            // metroButtonUpdateFW
            // 
            this.metroButtonUpdateFW.Location = new System.Drawing.Point(75, 276);
            this.metroButtonUpdateFW.Name = "metroButtonUpdateFW";
            this.metroButtonUpdateFW.Size = new System.Drawing.Size(318, 40);
            this.metroButtonUpdateFW.Style = MetroFramework.MetroColorStyle.Blue;
            this.metroButtonUpdateFW.TabIndex = 54;
            this.metroButtonUpdateFW.Text = "Выбрать файл прошики на диске \r\nи загрузить его в эхолот";
            this.metroButtonUpdateFW.Theme = MetroFramework.MetroThemeStyle.Dark;
            this.metroButtonUpdateFW.UseSelectable = true;
            this.metroButtonUpdateFW.Visible = false;
            this.metroButtonUpdateFW.Click += new System.EventHandler(this.metroButtonUpdateFW_Click_1);
            // 
            // metroLabelVersionPC81
            // 
            this.metroLabelVersionPC81.AutoSize = true;
            this.metroLabelVersionPC81.Dock = DockStyle.Top;
            this.metroLabelVersionPC81.FontSize = MetroFramework.MetroLabelSize.Tall;
            this.metroLabelVersionPC81.ForeColor = System.Drawing.Color.SlateGray;
            this.metroLabelVersionPC81.Location = new System.Drawing.Point(20, 75);
            this.metroLabelVersionPC81.Name = "metroLabelVersionPC81";
            this.metroLabelVersionPC81.Size = new System.Drawing.Size(376, 150);
            this.metroLabelVersionPC81.TabIndex = 18;
            this.metroLabelVersionPC81.Text = resources.GetString("metroLabelVersionPC81.Text");
            this.metroLabelVersionPC81.Theme = MetroFramework.MetroThemeStyle.Dark;
            // 
            // metroProgressBar
            // 
            this.metroProgressBar.Location = new System.Drawing.Point(1, 401);
            this.metroProgressBar.Name = "metroProgressBar";
            this.metroProgressBar.Size = new System.Drawing.Size(469, 11);
            this.metroProgressBar.Style = MetroFramework.MetroColorStyle.Blue;
            this.metroProgressBar.TabIndex = 25;
            this.metroProgressBar.Theme = MetroFramework.MetroThemeStyle.Dark;
            this.metroProgressBar.Value = 100;
            this.metroProgressBar.Visible = false;
            // 
            // indicatorConnect
            // 
            this.indicatorConnect.AutoSize = true;
            this.indicatorConnect.Checked = true;
            this.indicatorConnect.CheckState = System.Windows.Forms.CheckState.Checked;
            this.indicatorConnect.Dock = DockStyle.Top;
            this.indicatorConnect.Enabled = false;
            this.indicatorConnect.Location = new System.Drawing.Point(20, 60);
            this.indicatorConnect.Name = "indicatorConnect";
            this.indicatorConnect.Size = new System.Drawing.Size(432, 15);
            this.indicatorConnect.Style = MetroFramework.MetroColorStyle.Red;
            this.indicatorConnect.TabIndex = 10;
            this.indicatorConnect.Text = "Статус подключения";
            this.indicatorConnect.Theme = MetroFramework.MetroThemeStyle.Dark;
            this.indicatorConnect.UseSelectable = true;
            // 
            // timer
            // 
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // metroLabelProgressBar
            // 
            this.metroLabelProgressBar.AutoSize = true;
            this.metroLabelProgressBar.FontSize = MetroFramework.MetroLabelSize.Small;
            this.metroLabelProgressBar.Location = new System.Drawing.Point(1, 383);
            this.metroLabelProgressBar.Name = "metroLabelProgressBar";
            this.metroLabelProgressBar.Size = new System.Drawing.Size(122, 15);
            this.metroLabelProgressBar.Style = MetroFramework.MetroColorStyle.Blue;
            this.metroLabelProgressBar.TabIndex = 50;
            this.metroLabelProgressBar.Text = "Процесс выполнения";
            this.metroLabelProgressBar.Theme = MetroFramework.MetroThemeStyle.Dark;
            this.metroLabelProgressBar.Visible = false;
            // 
            // metroButtonDownloadFW
            // 
            this.metroButtonDownloadFW.Location = new System.Drawing.Point(75, 230);
            this.metroButtonDownloadFW.Name = "metroButtonDownloadFW";
            this.metroButtonDownloadFW.Size = new System.Drawing.Size(318, 40);
            this.metroButtonDownloadFW.Style = MetroFramework.MetroColorStyle.Blue;
            this.metroButtonDownloadFW.TabIndex = 54;
            this.metroButtonDownloadFW.Text = "Скачать с сервера актуальную версию ПО \r\nи загрузить в эхолот";
            this.metroButtonDownloadFW.Theme = MetroFramework.MetroThemeStyle.Dark;
            this.metroButtonDownloadFW.UseSelectable = true;
            this.metroButtonDownloadFW.Click += new System.EventHandler(this.metroButtonDownloadFW_Click);
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(472, 415);
            this.Controls.Add(this.metroButtonDownloadFW);
            this.Controls.Add(this.metroButtonUpdateFW);
            this.Controls.Add(this.metroLabelProgressBar);
            this.Controls.Add(this.metroLabelVersionPC81);
            this.Controls.Add(this.metroProgressBar);
            this.Controls.Add(this.indicatorConnect);
            this.Controls.Add(this.metroLinkAbout);
            this.Controls.Add(this.metroLinkFile);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Main";
            this.Resizable = false;
            this.Text = "Обновление Практик 8";
            this.Theme = MetroFramework.MetroThemeStyle.Dark;
            this.Load += new System.EventHandler(this.Main_Load);
            this.metroContextMenuFile.ResumeLayout(false);
            this.metroContextMenuAbout.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.metroStyleManager)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
