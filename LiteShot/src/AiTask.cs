/*
 * Declares three plain enumerations; nothing else is defined in this file.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LiteShot;

enum UploadKind { Link, Search, Share }

enum AiKind { Edit, Video }

enum StitchStep { Added, Same, Lost, Full }
