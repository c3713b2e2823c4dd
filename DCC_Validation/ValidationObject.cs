/*
 * Holds one client's activation details: the activation key, serial number, software type and
 * activated flag. Each sits in a private field behind an internal property, and only the serial
 * number setter checks its value.
 */
using System;
using DCC_SerialEngine;

namespace DCC_Validation
{
    internal class ValidationObject
    {
        private string _activationKey;
        private string _serialNumber;
        private ClientSoftwareType _softwareType;
        /// <summary>
        /// Stays false until IsActivated is assigned.
        /// </summary>
        private bool _isActivated;


        //Properties

        internal string ActivationKey
        {
            get
            {
                return _activationKey;
            }
            set
            {
                _activationKey = value;
            }
        }

        internal string SerialNumber
        {
            get
            {
                return _serialNumber;
            }
            set
            {
                // Rejects null or empty serials with the same message as CalculateOwnKey; the
                // field is null until first set, so the getter can still return null.
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Serial number cannot be blank or null");
                }
                _serialNumber = value;
            }
        }

        internal ClientSoftwareType SoftwareType
        {
            get
            {
                return _softwareType;
            }
            set
            {
                _softwareType = value;
            }
        }

        internal bool IsActivated
        {
            get
            {
                return _isActivated;
            }
            set
            {
                _isActivated = value;
            }
        }
    }
}
