using	System;
using	System.Collections;
using	System.Text;
using	System.IO;

namespace	WelratixThumbnailTool
{
	// Class that describes and enumerates thumbnails contained within a WELRATIX cache
	public class TnIndex : IEnumerable
	{
		/// <summary>
		/// Maps the image id from each record to its TnGroupPriv.
		/// </summary>
		private Hashtable tnGroups = new Hashtable();
		private string cache;
		private BinaryReader	rdr;
		private FileStream fs;

		// A group of thumbnails whose instances match one parent image in WELRATIX
		public class TnGroup
		{
			/// <summary>
			/// The list can be changed only through TnGroupPriv. Callers receive a read-only
			/// wrapper.
			/// </summary>
			protected ArrayList thumbnails;
			protected int	id;

			public int Id
			{
				get { return id; }
			}

			public ArrayList Thumbnails
			{
				get { return ArrayList.ReadOnly(thumbnails); }
			}

			/// <summary>
			/// Groups are identified by image id alone.
			/// </summary>
			public override int GetHashCode()
			{
				return id;
			}

			public override bool Equals(Object obj)
			{
				// Casting a non-TnGroup argument throws instead of returning false.
				TnGroup another = (TnGroup)obj;
				return another.id == id;
			}
		}

		// A thumbnail instance containing the information necessary to extract
		// a cached thumbnail from the cache file
		public class TnInstance
		{
			protected uint width;
			protected uint size;
			protected uint offset;

			public uint Size
			{
				get { return size; }
			}

			public uint Offset
			{
				get { return offset; }
			}

			public uint Width
			{
				get { return width; }
			}

			/// <summary>
			/// Cached sizes use a 4:3 aspect ratio, for example 320 gives 240. Any other width
			/// gives 0.
			/// </summary>
			public uint Height
			{
				get
				{
					switch (width)
					{
						case 320:
							return 240;
						case 160:
							return 120;
						case 80:
							return 60;
						default:
							return 0;
					}
				}
			}

			public override int GetHashCode()
			{
				// Our tag has only a short range, so we calculate a hash by
				// concatenating the width and size
				return ((int)width << 16) | (int)size;
			}

			public override bool Equals(Object obj)
			{
				TnInstance another = (TnInstance)obj;
				// Two instances are equal when width and size match. The offset is not compared.
				return another.width == width && another.size == size;
			}

			protected TnInstance(uint width, uint offset, uint size)
			{
				this.width = width;
				this.offset = offset;
				this.size = size;
			}
		}

		// A concrete private TnGroup class
		private class TnGroupPriv : TnGroup
		{
			public TnGroupPriv(int id)
			{
				this.id = id;
				thumbnails = new ArrayList();
			}

			/// <summary>
			/// The copy gets its own list, so changes to it do not reach the index.
			/// </summary>
			public TnGroupPriv(TnGroupPriv tng)
			{
				this.id = tng.id;
				thumbnails = new ArrayList(tng.thumbnails);
			}

			public ArrayList ThumbnailList
			{
				get { return thumbnails; }
			}
		}

		// A concrete private TnInstance class
		private class TnInstancePriv : TnInstance
		{
			public TnInstancePriv(TnInstancePriv tn) : this(tn.width, tn.offset, tn.size)
			{
			}

			public TnInstancePriv(uint width) : this(width, 0, 0)
			{
			}

			public TnInstancePriv(uint width, uint offset) : this(width, offset, 0)
			{
			}

			public TnInstancePriv(uint width, uint offset, uint size) : base(width, offset, size)
			{
			}
		}

		// An enumerator class for TnGroupPriv
		public class TnGroupEnumerator : IEnumerator
		{
			private IDictionaryEnumerator iter;

			public TnGroupEnumerator(IDictionaryEnumerator iter)
			{
				this.iter = iter;
			}

			public bool MoveNext()
			{
				return iter.MoveNext();
			}

			public void Reset()
			{
				iter.Reset();
			}

			public object Current
			{
				get
				{
					// Each Current hands out a fresh copy of the group, so enumerating callers
					// cannot change the index through it.
					TnGroupPriv current = (TnGroupPriv)iter.Value;
					return new TnGroupPriv(current);
				}
			}
		}

		// Construct a thumbnail index out of a WELRATIX cache
		public TnIndex(string cache)
		{
			this.cache = cache;

			// Open the cache and get the header
			fs = File.OpenRead(cache);
			rdr = new BinaryReader(fs);

			// The header is four 32-bit little-endian integers at the start of the file.
			int magic = rdr.ReadInt32();
			int bsize = rdr.ReadInt32();
			int tsize = rdr.ReadInt32();
			int dblocks = rdr.ReadInt32();

			// If the header doesn't match what WELRATIX expects a cache file to contain,
			// then we have an invalid file
			if (magic != 2 || bsize != 32 || tsize != 16 || dblocks != 1)
			{
				fs.Close();
				throw new ApplicationException(String.Format("**File \"{0}\" is not a thumbnail cache", cache));
			}

			// Read the blocks
			for (uint next = 32; next != 0; next = ReadBlock(next))
			{
			}
		}

		// Read a block and return the offset to the next block
		private uint ReadBlock(uint offset)
		{
			// Cache blocks consist per WELRATIX:
			//   uint32 Record size in bytes (must be >= 20)
			//   uint32 Max. number of records in block (must be > 0)
			//   uint32 Offset to first record
			//   uint32 Offset to next block, 0 = end of list

			fs.Seek(offset, SeekOrigin.Begin);
			// The four header fields are read in file order before any record is visited.
			uint recordSize = rdr.ReadUInt32();
			uint maxRecords = rdr.ReadUInt32();
			uint firstRecord = rdr.ReadUInt32();
			uint nextBlock = rdr.ReadUInt32();
			ReadRecords(firstRecord, recordSize, maxRecords);

			return nextBlock;
		}

		// Read a series of records from the current position
		private void ReadRecords(uint offset, uint recordSize, uint maxRecords)
		{
			// Every slot up to maxRecords is visited, including empty ones. offset moves forward
			// by recordSize each time.
			for (int i = 0; i < maxRecords; i++)
			{
				fs.Seek(offset, SeekOrigin.Begin);

				// Records within a block per WELRATIX:
				//   Versioned tag: null terminated text, format x+n
				//      x = version
				//      n = unsigned integer value of tag
				//      tag.GetHashCode() = hash
				//   32-bit file offset of JPEG thumbnail data
				//   32-bit size of JPEG thumbnail data
				//   32-bit reserved, must be zero

				// Skip null records
				if (rdr.ReadUInt32() != 0)
				{
					StringBuilder tag = new StringBuilder();
					// Characters are read up to, but not including, the terminating NUL.
					while(rdr.PeekChar() != 0)
					{
						tag.Append(rdr.ReadChar());
					}
					// The tag is split into "version" and "value". tokens[1] is used as the
					// thumbnail width.
					string[] tokens = tag.ToString().Split('+');

					// No need for "version" token
					uint width = UInt32.Parse(tokens[1]);

					// Read the image id from the record
					fs.Seek(offset + 36, SeekOrigin.Begin);
					int imageId = rdr.ReadInt32();

					// Skip ahead to the thumbnail offset and size
					fs.Seek(12, SeekOrigin.Current);
					uint tnoffset = rdr.ReadUInt32();
					uint tnsize = rdr.ReadUInt32();

					TnInstancePriv tn = new TnInstancePriv(width, tnoffset, tnsize);
					TnGroupPriv group = null;

					// Create the group if it doesn't exist yet
					if (!tnGroups.Contains(imageId))
					{
						group = new TnGroupPriv(imageId);
						tnGroups[imageId] = group;
					}
					else
						group = (TnGroupPriv)tnGroups[imageId];

					group.ThumbnailList.Add(tn);
				}

				offset += recordSize;
			}
		}

		// Get the number of thumbnail groups in the file
		public int Count
		{
			get { return tnGroups.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return new TnGroupEnumerator(tnGroups.GetEnumerator());
		}

		// Get the JPEG data for a specified thumbnail file
		public byte[] GetThumbnailData(TnInstance tn)
		{
			fs.Seek(tn.Offset, SeekOrigin.Begin);

			// Ensure valid marker
			ushort magic = rdr.ReadUInt16();
			// In little-endian order, 0xD8FF is the bytes FF D8, the JPEG start-of-image marker.
			if (magic != 0xD8FF)
				throw new ApplicationException(String.Format("**Thumbnail not found at offset {0}", tn.Offset));
			// Steps back so the returned bytes include the marker.
			fs.Seek(-2, SeekOrigin.Current);

			// Make the data bytebuffer, which we know is the correct size now
			byte[] data = rdr.ReadBytes((int)tn.Size);
			// The last two bytes must be FF D9, the JPEG end-of-image marker. This confirms the
			// recorded size.
			if (data[data.Length - 2] != 0xff || data[data.Length - 1] != 0xd9)
			{
				throw new ApplicationException(String.Format("**Thumbnail has an invalid size of {0}",
					tn.Size));
			}

			return data;
		}
	}
}
