/*
 * Holds one row of a feature-permission list for data binding. Index and Feature are plain
 * properties, while Allowed notifies listeners through PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Helpers;
using AltaVo.Models;
using AltaVo.Services;

namespace AltaVo.Views.Sys
{
    public class PermissionRow : INotifyPropertyChanged
    {
        public int Index { get; set; }

        public string Feature { get; set; }

        public bool Allowed
        {
            get
            {
                return this._allowed;
            }
            set
            {
                // Notifying only on a real change avoids redundant events when a binding writes
                // back the same value.
                if (this._allowed != value)
                {
                    this._allowed = value;
                    PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
                    if (propertyChanged != null)
                    {
                        propertyChanged(this, new PropertyChangedEventArgs("Allowed"));
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A new row starts as allowed until something sets it otherwise.
        /// </summary>
        private bool _allowed = true;
    }
}
