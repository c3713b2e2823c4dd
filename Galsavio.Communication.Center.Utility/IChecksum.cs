namespace Galsavio.Communication.Center.Utility
{
	/// <summary>
	/// interface IChecksum provided because Checksums do not necessarily have to be checksums.
	/// </summary>
	internal interface IChecksum
	{
		/// <summary>
		/// returns the current checksum
		/// </summary>
		long Value	{
			get;
		}

		/// <summary>
		/// Resets the current value
		/// </summary>
	    void Reset();

		/// <summary>
		/// Updates the current checksum with the specified byte.
		/// </summary>
        /// <param name="bval">The byte value</param>
		void Update(int bval);
		
		/// <summary>
		/// Updates the current checksum with the specified array of bytes.
		/// </summary>
        /// <param name="buffer">The bytes</param>
		void Update(byte[] buffer);

		/// <summary>
		/// Update the current checksum with the specified array of bytes.
		/// </summary>
        /// <param name="buf">The bytes</param>
        /// <param name="off">The offset in the buffer</param>
        /// <param name="len">The number of bytes</param>
		void Update(byte[] buf, int off, int len);
	}
}
