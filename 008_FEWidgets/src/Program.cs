using System;
using System.Windows.Forms;
using BelteNo;

namespace FEWidgets
{
    /// <summary>
    /// DECLARATIONS ONLY: the standalone start is written by the widget surface work.
    /// </summary>
    static class Program
    {
        [MTAThread]
        static void Main(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
