using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ConverterFWTool
{
    /// <summary>
    /// Popup_MessageBoxWithoutIcon.xaml 的互動邏輯
    /// </summary>
    public partial class Popup_MessageBoxWithoutIcon : Window
    {
        /// <summary>
        /// Stays -1 until a button is clicked, so closing by other means leaves -1.
        /// </summary>
        int g_result = -1;
       
        /// <summary>
        /// Same as the icon dialogs but with no icon argument; a negative ID hides that button.
        /// </summary>
        public Popup_MessageBoxWithoutIcon(string strTitle, string strText, string strLeftText, string strRightText, int nIDLeft, int nIDRight)
        {
            InitializeComponent();

            this.FontFamily = Startup.LoadFont();

            messageboxTitle.Text = strTitle;
            messageboxText.Text = strText;
            
            // Called before the buttons are set up, when the window still has its XAML size of
            // 480x260.
            AdjustWindowSizeAndPos(true); //Dialog會跟隨著Owner來顯示

            if (!string.IsNullOrEmpty(strLeftText))
            {
                messageboxButtonLeft.Content = strLeftText;
            }

            if (nIDLeft < 0)
            {
                messageboxButtonLeft.Visibility = Visibility.Hidden;
            }
            else
            {
                // The ID is stored in DataContext and cast back to int on click; a hidden button
                // keeps no ID.
                messageboxButtonLeft.DataContext = nIDLeft;
            }

            if (!string.IsNullOrEmpty(strRightText))
            {
                messageboxButtonRight.Content = strRightText;
            }

            if (nIDRight < 0)
            {
                messageboxButtonRight.Visibility = Visibility.Hidden;
            }
            else
            {
                messageboxButtonRight.DataContext = nIDRight;
            }

            // No layout pass has run inside the constructor, so the grid is measured at the
            // window's width and the window takes the height its content needs.
            Grid_Main.Measure(new Size(this.Width, double.PositiveInfinity));
            this.Height = Grid_Main.DesiredSize.Height;
        }
        
        /// <summary>
        /// 按住滑鼠左鍵可拖曳窗體
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless window be dragged by any point.
            DragMove();
        }

        /// <summary>
        /// 取得結果
        /// </summary>
        /// <returns>-1 = 未按下任何Button, >= 0 顯示指定ID(ButtonID)</returns>
        public int get_result()
        {
            return g_result;
        }

        /// <summary>
        /// Set dialog's position is owner center or center at WorkArea. If the height of the window greater than screen size, then fit window to screen.
        /// 根據螢幕大小來調配 Dialog 顯示的大小
        /// </summary>
        /// <param name="owner_center">owner_center=True(會顯示在Owner中心處) owner_center=False(會顯示在螢幕中心處)</param>
        private void AdjustWindowSizeAndPos(bool owner_center)
        {
            /*取得螢幕大小*/
            var screenWidth = SystemParameters.WorkArea.Width;
            var screenHeight = SystemParameters.WorkArea.Height;

            // Width to height ratio kept when shrinking; e.g. 480x260 on a 200-high work area
            // becomes about 369x200.
            var defaultRate = this.Width / this.Height;

            /*如果視窗高度大於螢幕解析高度 把視窗高度就更新為螢幕高度, 並根據目前的視窗寬度比例* 新的視窗高度 = 更新後的 視窗寬度*/
            if (this.Height > screenHeight)
            {
                this.Height = screenHeight;
                this.Width = this.Height * defaultRate;
            }

            #region Window位置選定

            // With true the position is left to WindowStartupLocation CenterOwner.
            if (owner_center == false)
            {
                this.Left = (screenWidth / 2) - (this.Width / 2);
                this.Top = (screenHeight / 2) - (this.Height / 2);
            }
            else
            {
                /*當Dialog會跟隨著Owner來顯示 只需要調整Dialog的大小即可*/
            }
            #endregion
        }

        /// <summary>
        /// 按下Button_Left後，傳回對應的值
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void messageboxButtonLeft_Click(object sender, RoutedEventArgs e)
        {
            // DataContext holds an int only when an ID of 0 or more was given; setting
            // DialogResult also closes the window.
            g_result = (int)messageboxButtonLeft.DataContext;
            this.DialogResult = true; //設定DialogResult後會關閉窗體
        }

        /// <summary>
        /// 按下Button_Right後，傳回對應的值
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void messageboxButtonRight_Click(object sender, RoutedEventArgs e)
        {
            g_result = (int)messageboxButtonRight.DataContext;
            this.DialogResult = true; //設定DialogResult後會關閉窗體
        }
    }
}
