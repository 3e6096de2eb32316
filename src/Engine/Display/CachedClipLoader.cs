using UnityEngine;
using System.Collections.Generic;
using System.IO;
namespace Engine.Display
{
    internal class CachedClipLoader : GraphicLoader
    {
        /*Constructor for the CachedClipLoader*/
        public CachedClipLoader():base()
        {
        }

        /*Overriding from GraphicLoader this is the custom loading process created*/
        public override void LoadFromBytes(byte[] bytes)
        {
            Stream vStream = new MemoryStream(bytes);
            BinaryReader vReader = new BinaryReader(vStream, System.Text.Encoding.UTF8);
            // The cache is a run of tagged records until the stream ends. Tag 0 is a named graphic
            // entry and tag 1 is an encoded image.
            while(vReader.BaseStream.Position != vReader.BaseStream.Length)
            {
                    int vID = vReader.ReadInt32();
                    if(vID == 0)
                    {
                        int vEntryNameLength = vReader.ReadInt16();
                        // ReadChars counts characters, not bytes, so the stored length must be a
                        // character count in UTF-8.
                        string vEntryName = new string(vReader.ReadChars(vEntryNameLength));
                        int vBinaryLength = vReader.ReadInt32();
                        byte[] vBinary = vReader.ReadBytes(vBinaryLength);
                        // Entries and entryNames are filled together, so index i in one matches
                        // index i in the other.
                        entries.Add(vBinary);
                        entryNames.Add(vEntryName);
                    }
                    if(vID == 1)
                    {
                        int vNumBytesInTex = vReader.ReadInt32();
                        byte[] vBinary = vReader.ReadBytes(vNumBytesInTex);
                        // The 2x2 size is only a starting size; LoadImage resizes the texture to
                        // fit the decoded image.
                        Texture2D vTexture = new Texture2D(2,2,TextureFormat.ARGB32, false);
                        vTexture.LoadImage(vBinary);
                        if(this.compress)
                        {
                            // Passing true asks for higher quality compression.
                            vTexture.Compress(true);
                        }
                        vTexture.filterMode = FilterMode.Trilinear;
                      
                        textures.Add(vTexture);
                    }
                }

            Debug.Log("Cache Loaded ");
            // Entries are only decoded after the whole cache is read, because frames refer to
            // textures by their position in the list. That position is set by the order of the
            // type 1 records.
            for (int i = 0; i < entries.Count; i++)
            {
                //Create a memorystream to hold the binary information about the given file
                Stream vTextureStream = new MemoryStream(entries[i]);
                BinaryReader vTextureReader = new BinaryReader(vTextureStream);
                //Read the first int from the file to check is this a frame by frame file or a singlebitmap per file (movieclip)                
                int vMode = vTextureReader.ReadInt32();
                //Create a new GraphicDef to add to the graphicDefs.
                GraphicDef vNewGraphic = new GraphicDef();
                vNewGraphic.Name = entryNames[i];


                List<SpriteSequenceDef> vCachedClips = new List<SpriteSequenceDef>();

                // Mode 0 holds one clip per stored frame, and mode 1 holds a single clip.
                if (vMode == 0)
                {
                    vCachedClips.AddRange(ReadCacheByFrame(vTextureReader));
                }
                if (vMode == 1)
                {
                    vCachedClips.Add(ReadCachedMovieClip(vTextureReader));
                }

                vNewGraphic.Loaded(vCachedClips);
                graphicDefs.Add(vNewGraphic);

            }
            Debug.Log("Sequences Created");
            // Graphics are only registered once every entry has been turned into a GraphicDef.
            AddToGraphicFactory();
    
        }

        /*Reads the frames of a file where each frame is stored as its own clip*/
        protected List<SpriteSequenceDef> ReadCacheByFrame(BinaryReader ba)
        {

            List<SpriteSequenceDef> vCacheClips = new List<SpriteSequenceDef>();
            int vNumFrames = ba.ReadInt32();
            for (int j = 0; j < vNumFrames; j++)
            {
                int vFrameDefInt = ba.ReadInt32();
                //If frame exists in file it will be read
                if (vFrameDefInt != 0)
                {
                    int vFrameNumber = ba.ReadInt32();
                    SpriteSequenceDef vFrameSelfClip = ReadCachedMovieClip(ba);
                    vCacheClips.Add(vFrameSelfClip);
                }
            }
            return vCacheClips;
        }

        /*Reads a given movie clip from a BinaryReader*/
        protected SpriteSequenceDef ReadCachedMovieClip(BinaryReader ba)
        {
          
            //Read the overall size of all the frames to help with placement
            Rect vSourceRect = new Rect();
            // Doubles from the cache are narrowed to float for Unity's Rect.
            vSourceRect.position = new Vector2((float)ba.ReadDouble(), (float)ba.ReadDouble());
            vSourceRect.size = new Vector2((float)ba.ReadDouble(), (float)ba.ReadDouble());

            //Read the framerate from the moviclip, same for all frames
            double vFramerate = ba.ReadDouble();

            //Read the number of frame defs that are going to follow, numFrames.
            int vNumFrames = ba.ReadInt32();

            //Not needed because of SourceRectangle
            bool vFirstRectUsed = ba.ReadBoolean();
            //Read the frame that is the key frame
            int vKeyFrameNumber = ba.ReadInt32();
            // This second count replaces the one read above and decides how many frame records
            // follow. The first value is still read so the reader stays aligned.
            vNumFrames = ba.ReadInt32();
            int vNumLabels = ba.ReadInt32();
            for (int j = 0; j < vNumLabels; j++)
            {
                //Get the length of the string in the file
                int vLabelLength = ba.ReadInt16();
                //Get the string read in
                string vLabel = new string(ba.ReadChars(vLabelLength));
                int vNumMovieKeyFrames = ba.ReadInt32();
                Vector3[] vFrameArray = new Vector3[vNumMovieKeyFrames];
                for (int i = 0; i < vNumMovieKeyFrames; i++)
                {
                    //Get the keyframe and read the x and y for translations and rotations.
                    int vKeyFrameNum = ba.ReadInt32();
                    double vTranslateX = ba.ReadDouble();
                    double vTranslateY = ba.ReadDouble();
                    double vRotateX = ba.ReadDouble();
                    double vRotateY = ba.ReadDouble();
                    double vScaleX = ba.ReadDouble();
                    double vScaleY = ba.ReadDouble();
                    // The keyframe number is used as an array index, so it must be less than the
                    // keyframe count read just above.
                    vFrameArray[vKeyFrameNum] = new Vector3((float)vScaleX, (float)vScaleY, 0);
                }
            }
            
            SpriteSequenceDef vNewCacheClip = new SpriteSequenceDef();
            //For every frame, read the image in with source rect.
            for (int j = 0; j < vNumFrames; j++)
            {
                //Is there an alt for this frame (only two supported
                bool vAltImages = ba.ReadBoolean();
                //try to get the alt offset
                Vector2 vOffset = new Vector2(0,0);
                if (vAltImages)
                {
                    // The stored offset is negated before it is used.
                    vOffset = new Vector2(-(float)ba.ReadDouble(), -(float)ba.ReadDouble());
                }

                int vTextureNumber = ba.ReadInt32();
                //If there is a frame it will be interpretted together
                if (vTextureNumber != -1)
                {
                    Rect vSourceImage = new Rect((float)ba.ReadDouble(), (float)ba.ReadDouble(), (float)ba.ReadDouble(), (float)ba.ReadDouble());
                    // The texture number is an index into the textures list and must be below its
                    // count.
                    Texture2D vTextureAsset = textures[vTextureNumber];
                    Rect vTextureCoord = new Rect(0,0,0,0);
                    vTextureCoord.x = vSourceImage.x / vTextureAsset.width;
                    // Texture coordinates count up from the bottom, so a top-down y of 0 becomes
                    // 1. This stores the bottom edge of the region, not its top.
                    vTextureCoord.y = 1 - ((vSourceImage.y + vSourceImage.height) / vTextureAsset.height);
                    vTextureCoord.width = vSourceImage.width / vTextureAsset.width;
                    vTextureCoord.height = vSourceImage.height / vTextureAsset.height;
                    // Converts the source rectangle's top edge into a bottom-up y: height minus y
                    // minus rect height. For example, a 512 high texture with y 10 and height 100
                    // gives 402.
                    vSourceImage.y = vTextureAsset.height - vSourceImage.y - 1 - vSourceImage.height + 1;
                    vNewCacheClip.AddFrame(vOffset, vTextureCoord, vSourceImage,
                        vTextureNumber, 1);
                }
            }

            return vNewCacheClip;
        }
    }
}
