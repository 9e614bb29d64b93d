/*
 * Two enumerations naming the kinds of AI job and of upload.
 */
namespace LiteShot;

internal enum AiKind { Edit, Video }

internal enum UploadKind { Link, Search, Share }
