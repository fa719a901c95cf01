/*
 * Callback for progress messages, an optional success flag or exception, and the issued chain.
 */
using System;
using System.Collections.Generic;

namespace EnrollmentLib
{
	public interface EnrollmentUpdater
	{
		void Update(string message, bool success = false, Exception exception = null);
		void FinalizeCert(List<byte[]> certChain, string keyName);
	}
}
