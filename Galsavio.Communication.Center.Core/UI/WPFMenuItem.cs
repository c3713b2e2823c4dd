/*
 * A node in a menu tree holding display text, an image location, the command to run and its child
 * items. The child list is created in the constructor and can be filled but not replaced.
 */
using Galsavio.Communication.Center.Core.Commands;
using Galsavio.Communication.Center.Core.ViewModels;
using System;
using System.Collections.Generic;

namespace Galsavio.Communication.Center.Core.UI
{
    public class WPFMenuItem
    {
        public String Text { get; set; }
        public String ImageUrl { get; set; }
        public List<WPFMenuItem> Children { get; private set; }
        public RelayCommand Command { get; set; }

        public WPFMenuItem(String item)
        {
            this.Text = item;
            this.Children = new List<WPFMenuItem>();
        }
    }
}
