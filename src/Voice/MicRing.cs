using System;
namespace SharePermissions.Voice;

/// <summary>
/// Ring for one writer and one reader. One slot always stays empty so that write == read means
/// empty; capacity 48000 holds at most 47999 samples.
/// </summary>
internal sealed class MicRing
{
	private readonly float[] buffer;

	private volatile int writeIndex;

	private volatile int readIndex;

	private volatile float level;

	internal float Level => level;

	internal int Available
	{
		get
		{
			int write = writeIndex;
			int read = readIndex;
			if (write < read)
			{
				return buffer.Length - read + write;
			}
			return write - read;
		}
	}

	internal MicRing(int capacity)
	{
		if (capacity < 2)
		{
			capacity = 2;
		}
		buffer = new float[capacity];
	}

	internal void Write(float[] data, int count)
	{
		if (data == null || count <= 0)
		{
			return;
		}
		if (count > data.Length)
		{
			count = data.Length;
		}
		float sum = 0f;
		for (int i = 0; i < count; i++)
		{
			sum += Math.Abs(data[i]);
		}
		// Level is the mean absolute value of the whole input, including samples dropped below.
		level = sum / (float)count;
		int index = writeIndex;
		// When full, the newest samples are dropped rather than overwriting unread ones.
		int free = buffer.Length - 1 - Available;
		if (count > free)
		{
			count = free;
		}
		for (int j = 0; j < count; j++)
		{
			buffer[index] = data[j];
			index = ((index + 1 == buffer.Length) ? 0 : (index + 1));
		}
		writeIndex = index;
	}

	internal bool Read(float[] destination)
	{
		if (destination == null || destination.Length == 0)
		{
			return false;
		}
		// Reads only whole blocks; a short ring leaves its data in place.
		if (Available < destination.Length)
		{
			return false;
		}
		int index = readIndex;
		for (int i = 0; i < destination.Length; i++)
		{
			destination[i] = buffer[index];
			index = ((index + 1 == buffer.Length) ? 0 : (index + 1));
		}
		readIndex = index;
		return true;
	}

	internal void Reset()
	{
		readIndex = 0;
		writeIndex = 0;
		level = 0f;
	}
}
