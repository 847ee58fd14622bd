/*
 * Round-trip tests that pair each encoder with its reader. A CommandFrame is packed and fed byte
 * by byte into a Main's unpackFrameUsbCdc, and a palette block packed by PncObject is parsed back
 * for validFile. Each test then changes one byte and checks that the result is rejected. Main is
 * created and closed on the shared UI thread that Ui provides.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using PC81;
using Xunit;

namespace Tests
{
    public class FrameTests
    {
        // Main with its timer stopped: it searches no port
        private static Main quietMain()
        {
            // The form is built inside Ui.run so that it belongs to the thread that pumps its
            // messages. The timer is reached through Ui.get, which reflects over fields that are
            // not public.
            return Ui.run(() =>
            {
                Main main = new Main();
                ((Timer)Ui.get(main, "timer")).Stop();
                return main;
            });
        }

        [Fact]
        public void frameMadeByCommandFrameIsReadBackByMain()
        {
            Main main = quietMain();
            CommandFrame sent = new CommandFrame();
            sent.field.command = Main.CMD_RESP_RW_PAGE;
            sent.field.address = 0x06B1;
            // 300 data bytes give a frame of 307 bytes, as asserted below. The (byte)(i * 7) fill
            // wraps past 255, so every byte value appears.
            sent.field.lenghtDataCommand = 300;
            for (int i = 0; i < 300; i++)
            {
                sent.field.dataCommand[i] = (byte)(i * 7);
            }
            sent.MakeByteArr();

            List<bool> accepted = new List<bool>();
            // Feeding one byte per call shows at which byte the frame completes.
            for (int i = 0; i < sent.fullLengh; i++)
            {
                accepted.Add(main.unpackFrameUsbCdc(sent.pack[i]));
            }
            Assert.Equal(307, sent.fullLengh);
            // Exactly one call returns true, and the next assert pins that call to the last byte.
            Assert.Equal(new[] { true }, accepted.FindAll(a => a));
            Assert.True(accepted[sent.fullLengh - 1]);
            Assert.Equal(Main.CMD_RESP_RW_PAGE, main.frame.field.command);
            Assert.Equal(0x06B1, main.frame.field.address);
            Assert.Equal(300, main.frame.field.lenghtDataCommand);
            Assert.Equal(sent.field.dataCommand, main.frame.field.dataCommand);

            // The same frame with a wrong CRC byte is not accepted
            sent.pack[sent.fullLengh - 1] ^= 0x01;
            bool any = false;
            for (int i = 0; i < sent.fullLengh; i++)
            {
                any |= main.unpackFrameUsbCdc(sent.pack[i]);
            }
            // Reusing the same main means its parser state after the first frame is part of what
            // this checks.
            Assert.False(any);
            Ui.run(() => main.Close());
        }

        [Fact]
        public void fileMadeByPackPalettePassesPncCheckAndAChangedByteFails()
        {
            // 500 bytes filled with i * 3, which wraps mod 256; for example, i = 100 gives 44.
            byte[] block = new byte[500];
            for (int i = 0; i < block.Length; i++)
            {
                block[i] = (byte)(i * 3);
            }
            byte[] file = new PncObject().packPalette(block);
            Assert.True(new PncObject(file, Main.SectionType.Palettes).validFile);

            // Byte 40 lies inside the packed data. Flipping one bit there must make the PNC check
            // fail.
            file[40] ^= 0x10;
            Assert.False(new PncObject(file, Main.SectionType.Palettes).validFile);
        }
    }
}
