/*
 * Sets the form's title from the lang.s1 format string, filled with either the given URL or
 * lang.s3.
 */
using System;
using System.Windows.Forms;
using TRobot.Resources;

namespace TRobot
{
    public class FrmMain : Form
    {
        public FrmMain(string url)
        {
            Text = String.Format(lang.s1, url);
        }

        public FrmMain(bool standart)
        {
            Text = String.Format(lang.s1, lang.s3);
        }
    }
}
