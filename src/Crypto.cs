/*
 * Carries out numbered cryptographic operations: attached and detached CMS signing and
 * verification, CMS enveloping for two parties, XML signatures in several layouts (one of them
 * XAdES with a time-stamp authority token), external command-line signing and archiving, and
 * certificate store queries. Process is the single entry point and picks a private method by
 * operation code. Input arrives as a MemoryOrFile. File-backed data is streamed through
 * SignedLargeCms or EnvelopedLargeCms into a new temp file, while in-memory data is read whole
 * with LoadToMemory and handled by the framework's SignedCms and EnvelopedCms. Signing
 * certificates come from FindCertificate, which looks them up by serial number in the local
 * machine personal store and rejects expired ones.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using CryptoPro.Sharpei.Xml;
using LargeCMS;
using Microsoft.Xades;
using Microsoft.Xades.Test;

namespace SSLGateNet
{
  /// <summary>
  /// Has no fields. Methods share state only through Config settings, the temp directory and the
  /// local machine certificate stores.
  /// </summary>
  static class Crypto{
    /// <summary>
    /// Maps an operation code to its handler and returns that handler's result. The meaning of
    /// parameter depends on the code: a certificate serial number, a file name, a
    /// "sender;recipient" serial pair, a store type, or "type;serial". longTypes only matters for
    /// code 8. An unlisted code throws.
    /// </summary>
    public static MemoryOrFile Process( int operation, MemoryOrFile memoryOrFile, string parameter, bool longTypes ){
      switch( operation ){
        case 3:
          return Sign( memoryOrFile, parameter );
        case 4:
          return Verify( memoryOrFile );
        case 5:
          return Encrypt( memoryOrFile, parameter );
        case 6:
          return Decrypt( memoryOrFile );
        case 7:
          return SignDetached( memoryOrFile, parameter );
        case 8:
          return VerifyDetached( memoryOrFile, longTypes );
        case 9:
          return VerbaSignAndEncrypt( memoryOrFile, parameter );
        case 10:
          return VerbaDecryptAndVerify( memoryOrFile, parameter );
        case 11:
          return SmevSign( memoryOrFile, parameter );
        case 12:
          return SmevVerify( memoryOrFile );
        // Case order carries no meaning here: 17 is listed before 15, and 13 and 14 come last.
        // Only the numbers select a handler.
        case 17:
          return Smev3Sign( memoryOrFile, parameter );
        case 15:
          return GisGmpSign( memoryOrFile, parameter );
        // The certificate queries (13 and 14) ignore memoryOrFile and work from parameter alone.
        case 13:
          return GetListOfCertificates( parameter );
        case 14:
          return GetCertificateInfo( parameter );
        default:
          throw new Exception( "unknown operation: " + operation );
      }
    }
    
    /// <summary>
    /// Saves the input under fileName in the temp directory, optionally waits, runs the configured
    /// scsignex tool on the saved file, then archives it with the configured arj tool. The archive
    /// replaces the saved file, and its path is returned. Any non-zero exit code from either tool
    /// throws with a readable description.
    /// </summary>
    private static MemoryOrFile VerbaSignAndEncrypt( MemoryOrFile memoryOrFile, string fileName ){
      string arjCmd = Config.GetSetting( "CKKI", "arj" );
      string scSignCmd = Config.GetSetting( "CKKI", "scsignex" );
      // Stays 0 when cmd_timeout is missing or not an integer. The value is passed to WaitForExit,
      // which counts milliseconds.
      int timeout = 0;
      try{
        timeout = int.Parse( Config.GetSetting( "CKKI", "cmd_timeout" ) );
      }
      catch( Exception ){
        Utils.WriteToEventLog( "invalid cmd_timeout: " + Config.GetSetting( "CKKI", "cmd_timeout" ), EventLogEntryType.Error, false );
      }
      // A missing or unparsable sleep_time silently leaves 0, meaning no pause before signing. The
      // setting is in seconds (for example 3 gives a 3000 ms sleep).
      int sleepingTimeSec = 0;
      try{
        sleepingTimeSec = int.Parse( Config.GetSetting( "CKKI", "sleep_time" ) );
      }
      catch( Exception ){
        
      }
      // CreateAndSaveFile goes through LoadToMemory without disabling its file check, so only
      // in-memory input is accepted here.
      string filePath = CreateAndSaveFile( memoryOrFile, fileName );
      Thread.Sleep( sleepingTimeSec*1000 );
      
      // The signing step must run before archiving, because arj packs the file as scsignex left
      // it.
      int exitCode = ExecuteAndWaitProcess( scSignCmd, "-m -b0 -f\"" + filePath + "\"", timeout );
      if( exitCode != 0 )
        throw new Exception( "SCSign exit code(" + exitCode + "): " + GetScSignErrorText( exitCode ) );
      
      // The archive is written next to the source as filePath + ".arj". It is then moved over the
      // original name, so the caller sees the same path now holding the archive.
      exitCode = ExecuteAndWaitProcess( arjCmd, "a -e \"" + filePath + ".arj\" \"" + filePath + "\"", timeout );
      if( exitCode != 0 )
        throw new Exception( "Arj exit code(" + exitCode + "): " + GetArjErrorText( exitCode ) );
      ReplaceFile( filePath + ".arj", filePath );
      
      return new MemoryOrFile( filePath );
    }
    
    /// <summary>
    /// Reverses the Verba path. It saves the input in the temp directory, extracts it with arj,
    /// moves the file named fileName over the saved copy, and then runs scsignex three times in a
    /// fixed order (-d, -c, -r) on that file. The first failing step throws, and later steps do not
    /// run.
    /// </summary>
    private static MemoryOrFile VerbaDecryptAndVerify( MemoryOrFile memoryOrFile, string fileName ){
      string arjCmd = Config.GetSetting( "CKKI", "arj" );
      string scSignCmd = Config.GetSetting( "CKKI", "scsignex" );
      int timeout = 0;
      try{
        timeout = int.Parse( Config.GetSetting( "CKKI", "cmd_timeout" ) );
      }
      catch( Exception ){
        Utils.WriteToEventLog( "invalid cmd_timeout: " + Config.GetSetting( "CKKI", "cmd_timeout" ), EventLogEntryType.Error, false );
      }
      
      string filePath = CreateAndSaveFile( memoryOrFile, fileName );
      
      // The archive argument is the saved path with a trailing dot, and -y is passed along with x.
      // Extraction happens into the tool's working directory.
      int exitCode = ExecuteAndWaitProcess( arjCmd, "x -y \"" + filePath + ".\"", timeout );
      if( exitCode != 0 )
        throw new Exception( "Arj exit code(" + exitCode + "): " + GetArjErrorText( exitCode ) );
      // File.Move resolves a relative fileName against the current working directory. Whatever arj
      // extracted under that name replaces the saved input at filePath.
      ReplaceFile( fileName, filePath );
      
      exitCode = ExecuteAndWaitProcess( scSignCmd, "-d -b0 -f\"" + filePath + "\"", timeout );
      if( exitCode != 0 )
        throw new Exception( "SCSign exit code(" + exitCode + "): " + GetScSignErrorText( exitCode ) );
      
      exitCode = ExecuteAndWaitProcess( scSignCmd, "-c -b0 -f\"" + filePath + "\"", timeout );
      if( exitCode != 0 )
        throw new Exception( "SCSign exit code(" + exitCode + "): " + GetScSignErrorText( exitCode ) );
      
      exitCode = ExecuteAndWaitProcess( scSignCmd, "-r -b0 -f\"" + filePath + "\"", timeout );
      if( exitCode != 0 )
        throw new Exception( "SCSign exit code(" + exitCode + "): " + GetScSignErrorText( exitCode ) );
      
      return new MemoryOrFile( filePath );
    }
    
    /// <summary>
    /// Writes the input bytes to a file named fileName inside the temp directory and returns its
    /// full path. The name is resolved and must land strictly inside that directory. For example,
    /// with temp "C:\Temp\", "a.bin" gives "C:\Temp\a.bin" and passes, while "..\a.bin" resolves to
    /// "C:\a.bin" and throws. An existing file of that name is overwritten by File.Create.
    /// </summary>
    private static string CreateAndSaveFile( MemoryOrFile memoryOrFile, string fileName ){
      byte[] bytes = LoadToMemory( memoryOrFile );
      
      string basePath = Path.GetFullPath( Path.GetTempPath() );
      // The trailing separator makes the StartsWith test compare whole directory names, so a
      // sibling such as "C:\TempX\a" cannot match "C:\Temp".
      if( !basePath.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
        basePath += Path.DirectorySeparatorChar;
      string filePath = Path.GetFullPath( Path.Combine( basePath, fileName ) );
      // The length test rejects names that resolve to the directory itself, such as an empty name
      // or ".".
      if( filePath.Length <= basePath.Length || !filePath.StartsWith( basePath, StringComparison.OrdinalIgnoreCase ) )
        throw new Exception( "invalid file name: " + fileName );
      using( FileStream fileStream = File.Create( filePath ) )
        fileStream.Write( bytes, 0, bytes.Length );
      return filePath;
    }
    
    /// <summary>
    /// File.Move fails if the destination exists, so any file already there is deleted first. The
    /// source name no longer exists afterwards.
    /// </summary>
    private static void ReplaceFile( string sourceFileName, string destinationFileName ){
      if( File.Exists( destinationFileName ) )
        File.Delete( destinationFileName );
      File.Move( sourceFileName, destinationFileName );
    }

    /// <summary>
    /// Starts an external command without a shell and waits up to timeout milliseconds, killing it
    /// if it has not exited by then. It returns the process exit code, or -1 when Start yields null
    /// or any step throws; such exceptions are logged to the event log rather than rethrown. The
    /// full command line is echoed to the console.
    /// </summary>
    private static int ExecuteAndWaitProcess( string cmd, string args, int timeout ){
      ProcessStartInfo psi = new ProcessStartInfo{
        CreateNoWindow = false,
        UseShellExecute = false,
        FileName = cmd,
        WindowStyle = ProcessWindowStyle.Hidden,
        Arguments = args 
      };

      try{
        Console.WriteLine( cmd + " " + args );
        using( Process p = System.Diagnostics.Process.Start( psi ) ){
          if( p != null && !p.WaitForExit( timeout ) )
            p.Kill();
          if( p != null ) return p.ExitCode;
        }
      }
      catch( Exception e ){
        Utils.WriteToEventLog( "Execution failed: " + cmd + " " + args + ", " + e, EventLogEntryType.Error, false );
      }
      return -1;
    }
    
    /// <summary>
    /// Maps arj exit codes to English descriptions for exception messages. Codes outside 0–12 give
    /// "unknown error code".
    /// </summary>
    private static string GetArjErrorText( int errorCode ){
      switch( errorCode ){
        case 0: return "success";
        case 1: return "warning (specified file to add to archive not found, specified file to list, extract, etc., not found, or answering negatively to \"OK to proceed to next volume....\" prompt)";
        case 2: return "fatal error";
        case 3: return "CRC error (header or file CRC error)";
        case 4: return "ARJ-SECURITY error or attempt to update an ARJ-SECURED archive";
        case 5: return "disk full or write error";
        case 6: return "cannot open archive or file";
        case 7: return "simple user error (bad parameters)";
        case 8: return "not enough memory";
        case 9: return "not an ARJ archive";
        case 10: return "XMS memory error (read or write)";
        case 11: return "user control break";
        case 12: return "too many chapters in archive";
        default: return "unknown error code";
      }
    }
    
    /// <summary>
    /// Maps scsignex exit codes to Russian descriptions. Cases ending in break fall through to
    /// "unknown error code" after the switch; their trailing comments hold the meaning for a reader
    /// but are not returned. Code 0 gives an empty string.
    /// </summary>
    private static string GetScSignErrorText( int errorCode ){
      switch( errorCode ){
        case 0: return "";
        case 1: return "Не хватает динамической памяти";
        case 2: return "Сбой криптографической функции или искажение тела библиотеки";
        case 3: return "Ошибка датчика случайных чисел";
        case 4: return "Не совпадает имитовставка - файл (блок памяти) искажён";
        case 5: break; // Имитовставка не верна. Недостоверен файл, или ключ, или имитовставка
        case 6: return "Ключ не найден (или искажён)";
        case 7: return "Ошибка параметра обращения к функции";
        case 8: return "Ошибка инициализации";
        case 9: return "Отсутствует ключевая дискета";
        case 10: return "Содержимое данных не соответствует заданному";
        case 11: break; // Неверный номер ключа (ошибка формата). NUM в ключевом файле или файле пароля
        case 12: break; // Файл, обрабатываемый по команде -n не является имитовставкой
        case 13: break; // Нет соответствующей имитовставки
        case 14: break; // Проверка электронной цифровой подписи не пройдена
        case 15: break; // Недостаточно памяти для хранения открытого ключа с цепочкой сертификатов
        case 16: break; // Ошибка при обработке цепочки сертификатов
        case 17: break; // Отказ в обработке загружаемого сертификата
        case 18: break; // Подпись не заверена (-n -x)
        case 19: break; // Неверный длинный номер ключа
        case 20: break; // Подпись не верна (-k)
        case 21: return "Содержимое данных не соответствует заданному";
        case 22: return "Ошибка открытия выходного файла";
        case 23: return "Ошибка записи файла";
        case 24: break; // Не завершен сеанс комбинированного шифрования. После ввода всех данных для комбинированного шифрования необходимо вызвать функцию завершения
        case 25: return "Ошибка переименования файла";
        case 26: return "Неверная (например, нулевая) длина файла";
        case 27: return "Несовпадение контрольной суммы зашифрованных данных";
        case 28: break; // В блоке памяти «шифрованное письмо» отсутствует открытый пакет и присоединённые к нему подписи
        case 29: return "Попытка расшифровать незашифрованные данные";
        case 30: return "Попытка проверить КА на данных, не содержащих КА";
        case 31: return "Ошибка смещения файлового указателя";
        case 32: return "Ошибка закрытия файла";
        case 33: return "Ошибка удаления файла";
        case 34: return "Ошибка при чтении GK";
        case 35: return "Ошибка при чтении KC";
        case 36: return "Ошибка при обращении к сменному ключевому устройству";
        case 37: return "Попытка перезаписи ключа в драйвер ASYNCR";
        case 38: return "В драйвере ASYNCR нет свободных \"слотов\"";
        case 39: return "Ошибка при загрузке ключа в драйвер ASYNCR";
        case 101: return "Номер ключа NUM или NUMP не соответствует считанному из датчика случайных чисел";
        case 102: return "Значение хэш-функции не совпало";
        case 103: return "Ошибка при открытии файла со справочником открытых ключей";
        case 104: return "Ошибка при открытии файла с имитовставками";
        case 105: return "Ошибка чтения UZ";
        case 106: return "Ошибка чтения CKD или CKDI";
        case 107: return "Длина файла со справочником не соответствует длине файла с имитовставками";
        case 108: return "Ошибка чтения файла со справочником открытых ключей";
        case 109: break; // Открытый ключ
        case 110: return "Ошибка чтения файла с имитовставками";
        case 111: return "Имитовставка неверна";
        case 112: return "Открытый ключ скомпрометирован";
        case 113: return "Ошибка при создании каталога";
        case 114: return "Ошибка при создании файла *.imm, *.imp, или *.spr";
        case 115: return "В заданном каталоге уже существует файл *.spr";
        case 116: return "Ошибка записи в файл имитовставок";
        case 117: return "Указанный открытый ключ отсутствует в справочнике";
        case 118: return "Неверная длина файла *.imm, *.imp, или *.spr";
        case 119: return "Ошибка открытия временного файла";
        case 120: return "Справочник открытых ключей пуст";
        case 121: return "Заголовок открытого ключа искажён";
        case 122: return "Справочник открытых ключей не найден";
        case 123: return "Открытый ключ не является резервным";
        case 124: return "Заголовок файла с имитовставками искажён";
        case 125: break; // Совпадение ключа. На один и тот же открытый ключ заменяется другой
        case 126: return "Нет имитовставки на открытый ключ";
        case 127: return "Ошибка при обращении к гибкому диску";
        case 400: return "Ошибка при загрузке библиотеки wbotho.dll";
        case 401: return "Не удалось получить номер ключа получателя.";
        case 402: return "Должна быть указана операция над файлом.";
        case 403: return "Должен быть указан файл.";
        case 404: return "Код возврата из приложения уведомляет, что были ошибки. Интересен только в случае задания команды –l. Собственно ошибку можно найти в LOG-файле";
      }
      return "unknown error code";
    }

    /// <summary>
    /// Produces an attached CMS signature (content embedded) with the certificate whose serial
    /// number is certificateNumber. File input is streamed to a new temp file by SignedLargeCms,
    /// with false meaning not detached. Memory input is signed by SignedCms and the encoded bytes
    /// are returned.
    /// </summary>
    private static MemoryOrFile Sign( MemoryOrFile memoryOrFile, string certificateNumber ){
      X509Certificate2 certificate = FindCertificate( certificateNumber );
      
      if( memoryOrFile.IsFile() ){
        string tmpFile = Path.GetTempFileName();
        using( FileStream output = File.Create( tmpFile ) )
          using( FileStream input = (FileStream)memoryOrFile.GetStream() ){
            SignedLargeCms signedLargeCms = new SignedLargeCms();
            signedLargeCms.EncodeAndSign( certificate, false, input, output );
          }
        
        return new MemoryOrFile( tmpFile );
      }
      
      // EndCertOnly embeds only the signer certificate, not its chain, in the signed message.
      CmsSigner signer = new CmsSigner( certificate ){ IncludeOption = X509IncludeOption.EndCertOnly };
      ContentInfo contentInfo = new ContentInfo( LoadToMemory( memoryOrFile ) );
      SignedCms signedCms = new SignedCms( contentInfo );
      
      signedCms.ComputeSignature( signer );
      byte[] signature = signedCms.Encode();
      return new MemoryOrFile( signature );
    }
    
    /// <summary>
    /// Verifies an attached CMS signature and returns the embedded content. For file input the
    /// content is decoded into a temp file and CheckSignature runs afterwards, so a failed check
    /// throws only after that file has been written. For memory input, CheckSignature(false) also
    /// validates the signer certificate, not just the signature value.
    /// </summary>
    private static MemoryOrFile Verify( MemoryOrFile memoryOrFile ){
      if( memoryOrFile.IsFile() ){
        string tmpFile = Path.GetTempFileName();
        using( FileStream output = File.Create( tmpFile ) )
          using( FileStream input = (FileStream)memoryOrFile.GetStream() ){
            SignedLargeCms signedLargeCms = new SignedLargeCms();
            signedLargeCms.Decode( null, input, output );
            signedLargeCms.CheckSignature();
          }
        return new MemoryOrFile( tmpFile );
      }
      SignedCms signedCms = new SignedCms();
      signedCms.Decode( LoadToMemory( memoryOrFile ) );
      signedCms.CheckSignature( false );
      return new MemoryOrFile( signedCms.ContentInfo.Content );
    }
    
    /// <summary>
    /// Same as Sign except that the output is a detached signature holding no content. The verifier
    /// must receive the content separately, as VerifyDetached does.
    /// </summary>
    private static MemoryOrFile SignDetached( MemoryOrFile memoryOrFile, string certificateNumber ){
      X509Certificate2 certificate = FindCertificate( certificateNumber );
      
      if( memoryOrFile.IsFile() ){
        string tmpFile = Path.GetTempFileName();
        using( FileStream output = File.Create( tmpFile ) )
          using( FileStream input = (FileStream)memoryOrFile.GetStream() ){
            SignedLargeCms signedLargeCms = new SignedLargeCms();
            signedLargeCms.EncodeAndSign( certificate, true, input, output );
          }
        
        return new MemoryOrFile( tmpFile );
      }
      
      CmsSigner signer = new CmsSigner( certificate ){ IncludeOption = X509IncludeOption.EndCertOnly };
      ContentInfo contentInfo = new ContentInfo( LoadToMemory( memoryOrFile ) );
      SignedCms signedCms = new SignedCms( contentInfo, true );
        
      signedCms.ComputeSignature( signer );
      byte[] signature = signedCms.Encode();
      
      return new MemoryOrFile( signature );
    }
    
    /// <summary>
    /// Expects a length prefix, then that many content bytes, then the detached signature filling
    /// the rest. The prefix is read as a long (8 bytes) when longTypes is set and as an int (4
    /// bytes) otherwise. For example, with longTypes false, a total of 1000 bytes and a prefix of
    /// 600, the signature is 1000 − 4 − 600 = 396 bytes. On success the result is the ASCII serial
    /// number string of a certificate from the message.
    /// </summary>
    private static MemoryOrFile VerifyDetached( MemoryOrFile memoryOrFile, bool longTypes ){
      using( DataInputStream stream = new DataInputStream( memoryOrFile.GetStream() ) ){
        long length = longTypes ? stream.ReadLong() : stream.ReadInt();
        
        if( memoryOrFile.IsFile() ){
          SignedLargeCms cms = new SignedLargeCms();
          string contentFile = Path.GetTempFileName();
          string signatureFile = Path.GetTempFileName();
          
          using( FileStream contentStream = File.Create( contentFile ) )
            using( FileStream signatureStream = File.Create( signatureFile ) ){
              byte[] buffer = new byte[8192];
              long remaining = length;
              int read;
              // Copies exactly length bytes in chunks of at most 8192, stopping early if the
              // stream ends. Math.Min keeps the last read from running into the signature bytes.
              while( remaining > 0 && ( read = stream.Read( buffer, 0, (int) Math.Min( remaining, buffer.Length ) ) ) > 0 ){
                contentStream.Write( buffer, 0, read );
                remaining -= read;
              }
              // Both temp streams are rewound so that Decode reads them from the start.
              contentStream.Seek( 0L, SeekOrigin.Begin );
              remaining = memoryOrFile.Length() - (longTypes ? 8 : 4) - length;
              while( remaining > 0 && ( read = stream.Read( buffer, 0, buffer.Length ) ) > 0 ){
                signatureStream.Write( buffer, 0, read );
                remaining -= read;
              }
              signatureStream.Seek( 0L, SeekOrigin.Begin );
              
              // The content goes in as the detached content and the signature as the encoded
              // message. Null means no output stream is needed for detached verification.
              cms.Decode( contentStream, signatureStream, null );
              cms.CheckSignature();
            }

          // Temp-file cleanup failures are only logged, so a successful verification is not turned
          // into an error.
          try{
            File.Delete( contentFile );
            File.Delete( signatureFile );
          }
          catch( Exception e ){
            Utils.WriteToEventLog( "Delete files: " + e, EventLogEntryType.Error, false );
          }
          
          // The file path reports the first signer certificate, while the memory path below takes
          // the first entry of the message's embedded Certificates collection.
          return new MemoryOrFile( Encoding.ASCII.GetBytes( cms.SignerCertificates[ 0 ].GetSerialNumberString() ) );
        }
        
        byte[] content = new byte[length];
        stream.ReadFully( content );
        byte[] signature = new byte[memoryOrFile.Length() - (longTypes ? 8 : 4) - length];
        stream.ReadFully( signature );
        ContentInfo contentInfo = new ContentInfo( content );
        // Passing true marks the content as detached, so Decode attaches this content to the
        // signature instead of expecting it inside.
        SignedCms signedCms = new SignedCms( contentInfo, true );
        signedCms.Decode( signature );
        signedCms.CheckSignature( false );
        return new MemoryOrFile( Encoding.ASCII.GetBytes( signedCms.Certificates[ 0 ].GetSerialNumberString() ) );
      }
    }
    
    /// <summary>
    /// Envelopes the data for two recipients, the sender and the recipient, so that either party's
    /// private key can decrypt it. The parameter is split at the first ';', for example "01 AB;02
    /// CD" gives "01 AB" and "02 CD", and FindCertificate drops the spaces. Both certificates must
    /// pass FindCertificate's checks.
    /// </summary>
    private static MemoryOrFile Encrypt( MemoryOrFile memoryOrFile, string certificateNumber ){
      int idx = certificateNumber.IndexOf( ';' );
      if( idx < 0 )
        throw new Exception( "two certificate numbers must be specified: 'sender_sn;recipient_sn'" );
      X509Certificate2 sender = FindCertificate( certificateNumber.Substring( 0, idx ) );
      X509Certificate2 recipient = FindCertificate( certificateNumber.Substring( idx + 1 ) );

      if( memoryOrFile.IsFile() ){
        string tmpFile = Path.GetTempFileName();
        using( FileStream output = File.Create( tmpFile ) )
          using( FileStream input = (FileStream)memoryOrFile.GetStream() ){
            EnvelopedLargeCms envelopedLargeCms = new EnvelopedLargeCms();
            X509Certificate2Collection recipientCollection = new X509Certificate2Collection( new[]{ sender, recipient } );
            // The streaming path passes an explicit content-encryption algorithm OID. The memory
            // path below uses EnvelopedCms's default algorithm.
            envelopedLargeCms.EncryptAndEncode( recipientCollection, "1.2.643.2.2.21", input, output );
          }
        return new MemoryOrFile( tmpFile );
      }

      ContentInfo contentInfo = new ContentInfo( LoadToMemory( memoryOrFile ) );
      EnvelopedCms envelopedCms = new EnvelopedCms( contentInfo );
      envelopedCms.Encrypt( new CmsRecipientCollection{ new CmsRecipient( sender ), new CmsRecipient( recipient ) } );
      byte[] bytes = envelopedCms.Encode();
      
      return new MemoryOrFile( bytes );
    }

    /// <summary>
    /// Decrypts an enveloped CMS message and returns the plaintext. File input streams through
    /// EnvelopedLargeCms. Memory input tries each recipient entry in turn against the local machine
    /// personal store and stops at the first that decrypts. If every attempt fails, the last
    /// CryptographicException is rethrown.
    /// </summary>
    private static MemoryOrFile Decrypt( MemoryOrFile memoryOrFile ){
      if( memoryOrFile.IsFile() ){
        string tmpFile = Path.GetTempFileName();
        using( FileStream output = File.Create( tmpFile ) )
          using( FileStream input = (FileStream)memoryOrFile.GetStream() ){
            EnvelopedLargeCms envelopedLargeCms = new EnvelopedLargeCms();
            envelopedLargeCms.DecodeAndDecrypt( input, output );
          }
        return new MemoryOrFile( tmpFile );
      }
      
      EnvelopedCms envelopedCms = new EnvelopedCms();
      envelopedCms.Decode( LoadToMemory( memoryOrFile ) );

      bool success = false;
      CryptographicException lastException = null;
      // OpenExistingOnly makes Open fail instead of creating the store when it does not exist.
      X509Store store = new X509Store( StoreName.My, StoreLocation.LocalMachine );
      store.Open( OpenFlags.OpenExistingOnly );
      Console.WriteLine( "Found {0} recipients.", envelopedCms.RecipientInfos.Count );
      for( int i = 0; i < envelopedCms.RecipientInfos.Count; i++ ){
        try{
          RecipientInfo recipient = envelopedCms.RecipientInfos[i];
          PrintRecipientInfo( recipient, i );
          envelopedCms.Decrypt( recipient, store.Certificates );
          Console.WriteLine( "Done" );
          success = true;
          break;
        }
        catch( CryptographicException ex ){
          lastException = ex;
          Console.WriteLine( "CryptographicException: " + ex );
        }
      }
      store.Close();
      if( !success && lastException != null ){
        throw lastException;
      }
      byte[] decrypted = envelopedCms.ContentInfo.Content;
      return new MemoryOrFile( decrypted );
    }

    /// <summary>
    /// Writes a one-line console trace of a recipient entry, numbered from 1. Issuer name and
    /// serial are printed only for IssuerAndSerialNumber identifiers, because only that type
    /// carries an X509IssuerSerial value.
    /// </summary>
    private static void PrintRecipientInfo( RecipientInfo info, int i ){
      Console.Write( "Trying recipient #{0} with type {1}", i + 1, info.RecipientIdentifier.Type );
      if( info.RecipientIdentifier.Type == SubjectIdentifierType.IssuerAndSerialNumber ){
        X509IssuerSerial issuerSerial = (X509IssuerSerial) info.RecipientIdentifier.Value;
        Console.WriteLine( ", issuerName: {0}; serialNumber: {1}", issuerSerial.IssuerName,
          issuerSerial.SerialNumber );
      }
      else
        Console.WriteLine();
    }
    
    /// <summary>
    /// Signs an XML template that must already contain one ds:Signature element and one
    /// wsse:BinarySecurityToken element, both matched by exact prefixed names. The reference
    /// "#body" is resolved by SmevSignedXml.GetIdElement through a wsu:Id attribute. The computed
    /// SignedInfo and SignatureValue are copied into the existing ds:Signature, and the
    /// certificate's base64 goes into the security token. The result is written to a temp file as
    /// UTF-8 without a byte order mark.
    /// </summary>
    private static MemoryOrFile SmevSign( MemoryOrFile memoryOrFile, string certificateNumber ){
      X509Certificate2 certificate = FindCertificate( certificateNumber );
      
      XmlDocument doc = new XmlDocument{PreserveWhitespace = false};
      using( Stream stream = memoryOrFile.GetStream() )
        doc.Load( new XmlTextReader( stream ) );

      Reference reference = new Reference{ Uri = "#body", DigestMethod = "http://www.w3.org/2001/04/xmldsig-more#gostr3411" };
      // The enveloped transform removes the signature element from the digested data when it lies
      // inside the referenced element, so filling it in afterwards does not change the digest.
      reference.AddTransform( new XmlDsigEnvelopedSignatureTransform() );
      reference.AddTransform( new XmlDsigExcC14NTransform() );
      SmevSignedXml signedXml = new SmevSignedXml( doc ){ SigningKey = certificate.PrivateKey };
      signedXml.AddReference( reference );
      KeyInfo keyInfo = new KeyInfo();
      keyInfo.AddClause( new KeyInfoX509Data( certificate ) );
      signedXml.KeyInfo = keyInfo;
      signedXml.SignedInfo.CanonicalizationMethod = new XmlDsigExcC14NTransform().Algorithm;
      signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411";
      
      signedXml.ComputeSignature();

      XmlElement xmlDigitalSignature = signedXml.GetXml();
      // Prepending SignatureValue first and SignedInfo second leaves them in the order SignedInfo,
      // SignatureValue, ahead of whatever the template already held. The generated KeyInfo is not
      // copied; the certificate travels in the security token instead.
      doc.GetElementsByTagName( "ds:Signature" )[ 0 ]
        .PrependChild( doc.ImportNode( xmlDigitalSignature.GetElementsByTagName( "SignatureValue" )[ 0 ], true ) );
      doc.GetElementsByTagName( "ds:Signature" )[ 0 ]
        .PrependChild( doc.ImportNode( xmlDigitalSignature.GetElementsByTagName( "SignedInfo" )[ 0 ], true ) );
      doc.GetElementsByTagName( "wsse:BinarySecurityToken" )[ 0 ].InnerText =
        xmlDigitalSignature.GetElementsByTagName( "X509Certificate" )[ 0 ].InnerText;
      
      string tmpFile = Path.GetTempFileName();
      using( XmlTextWriter writer = new XmlTextWriter( tmpFile, new UTF8Encoding( false ) ) )
        doc.WriteTo( writer );

      return new MemoryOrFile( tmpFile );
    }
    
    /// <summary>
    /// Checks every xmldsig Signature element in the document and returns a single byte: 0 when at
    /// least one signature exists and all verify, 1 otherwise. An empty document signature list
    /// therefore gives 1. Each signature's certificate is found through the wsse Reference in its
    /// KeyInfo, whose URI minus its first character names a wsu:Id element holding base64
    /// certificate bytes.
    /// </summary>
    private static MemoryOrFile SmevVerify( MemoryOrFile memoryOrFile ){
      // Whitespace is preserved so that canonicalization sees the same text that was signed.
      XmlDocument doc = new XmlDocument{PreserveWhitespace = true};
      using( Stream stream = memoryOrFile.GetStream() )
        doc.Load( stream );
      XmlNodeList nodeList = doc.GetElementsByTagName( "Signature", "http://www.w3.org/2000/09/xmldsig#" );
      Console.WriteLine( "Найдено:{0} подпис(ей).", nodeList.Count );
      bool result = nodeList.Count > 0;
      for( int i = 0; i < nodeList.Count; i++ ){
        SmevSignedXml smevSignedXml = new SmevSignedXml( doc );
        smevSignedXml.LoadXml( (XmlElement) nodeList[i] );
        XmlNodeList keyInfoReferences =
          smevSignedXml.KeyInfo.GetXml().GetElementsByTagName( "Reference", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd" );
        if( keyInfoReferences.Count == 0 ){
          throw new XmlException( "Не удалось найти ссылку на сертификат" );
        }
        // The attribute name comparison ignores case. For example, URI="#CertId-1" yields
        // "CertId-1", while a missing or one-character URI yields null or empty and throws below.
        string reference = keyInfoReferences[ 0 ].Attributes.Cast<XmlAttribute>()
                             .Where( attribute => attribute.Name.ToUpper().Equals( "URI" ) )
                             .Select( attribute => attribute.Value.Substring( 1 ) ).FirstOrDefault();
        if( string.IsNullOrEmpty( reference ) ){
          throw new XmlException( "Не удалось найти ссылку на сертификат" );
        }
        XmlElement element = smevSignedXml.GetIdElement( doc, reference );
        if( element == null ){
          throw new XmlException( "Не удалось найти сертификат" );
        }
        byte[] rawCert = Convert.FromBase64String( element.InnerText );
        X509Certificate2 cert = new X509Certificate2( rawCert );
        // False means the certificate itself is validated as well, so a correct signature with an
        // untrusted certificate counts as not verified.
        bool signed = smevSignedXml.CheckSignature( cert, false );
        Console.WriteLine( "XML подпись[{0}] " + ( signed ? "верна" : "не верна" ) + ".", i + 1 );
        // AND-ing keeps result false once any signature fails, while the loop still reports each
        // remaining signature.
        result &= signed;
      }
      return new MemoryOrFile( new byte[]{ result ? (byte)'\0' : (byte)'\x1' } );
    }

    /// <summary>
    /// Signs an XML template for the element with Id "SIGNED_BY_CALLER" using the base SignedXml
    /// lookup. The template's existing ds:Signature element receives KeyInfo, SignatureValue and
    /// SignedInfo. The result is written to a temp file as UTF-8 without a byte order mark.
    /// </summary>
    private static MemoryOrFile Smev3Sign( MemoryOrFile memoryOrFile, string certificateNumber ){
      X509Certificate2 certificate = FindCertificate( certificateNumber );
      
      XmlDocument doc = new XmlDocument{PreserveWhitespace = false};
      using( Stream stream = memoryOrFile.GetStream() )
        doc.Load( new XmlTextReader( stream ) );
      
      SignedXml signedXml = new SignedXml( doc ){ SigningKey = certificate.PrivateKey };
      
      Reference reference = new Reference{ Uri = "#SIGNED_BY_CALLER", DigestMethod = "http://www.w3.org/2001/04/xmldsig-more#gostr3411" };
      // Transforms run in the listed order: exclusive canonicalization, then the SMEV transform,
      // then enveloped-signature removal.
      reference.AddTransform( new XmlDsigExcC14NTransform() );
      reference.AddTransform( new XmlDsigSmevTransform() );
      reference.AddTransform( new XmlDsigEnvelopedSignatureTransform() );
      signedXml.AddReference( reference );
      
      KeyInfo keyInfo = new KeyInfo();
      keyInfo.AddClause( new KeyInfoX509Data( certificate ) );
      signedXml.KeyInfo = keyInfo; 
      
      signedXml.SignedInfo.CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#";
      signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411";
      
      signedXml.ComputeSignature();
      
      XmlElement xmlDigitalSignature = signedXml.GetXml();
      // Three prepends in reverse order leave the children as SignedInfo, SignatureValue, KeyInfo.
      doc.GetElementsByTagName( "ds:Signature" )[ 0 ].PrependChild( doc.ImportNode( xmlDigitalSignature.GetElementsByTagName( "KeyInfo" )[ 0 ], true ) );
      doc.GetElementsByTagName( "ds:Signature" )[ 0 ].PrependChild( doc.ImportNode( xmlDigitalSignature.GetElementsByTagName( "SignatureValue" )[ 0 ], true ) );
      doc.GetElementsByTagName( "ds:Signature" )[ 0 ].PrependChild( doc.ImportNode( xmlDigitalSignature.GetElementsByTagName( "SignedInfo" )[ 0 ], true ) );
      
      string tmpFile =  Path.GetTempFileName();
      using( XmlTextWriter writer = new XmlTextWriter( tmpFile, new UTF8Encoding( false ) ) )
        doc.WriteTo( writer );
      
      return new MemoryOrFile( tmpFile );
    }
    
    /// <summary>
    /// Builds a XAdES signature over the root element, gets it a signature timestamp from a
    /// time-stamp authority, and appends the finished signature inside that element. Only the
    /// element, not the whole document, is written to the temp file.
    /// </summary>
    private static MemoryOrFile GisGmpSign( MemoryOrFile memoryOrFile, string certificateNumber ){
      X509Certificate2 certificate = FindCertificate( certificateNumber );
      
      XmlDocument doc = new XmlDocument{PreserveWhitespace = false};
      using( Stream stream = memoryOrFile.GetStream() )
        doc.Load( new XmlTextReader( stream ) );
      
      // Index 1 is the root element only when exactly one node, such as an XML declaration, comes
      // before it. With no declaration, index 1 may not exist.
      XmlNode node = doc.ChildNodes[1];
      // Attributes is null for non-element nodes. The null-conditional then yields null, and the
      // method throws the same error as when Id is missing.
      XmlAttribute idAtt = node.Attributes?[ "Id" ];
      if( idAtt == null )
        throw new ArgumentOutOfRangeException( node.Name, node.Name + " не имеет атрибут Id" );

      string id = idAtt.Value;
      
      // The root is copied into its own whitespace-preserving document, and the signature is
      // computed there. The original node is changed only after the timestamp succeeds.
      XmlDocument doc2 = new XmlDocument{ PreserveWhitespace = true };
      doc2.AppendChild( doc2.ImportNode( node, true ) );
      
      XadesSignedXml signedXml = new XadesSignedXml( doc2 );
      
      Reference reference = new Reference {
        DigestMethod = "http://www.w3.org/2001/04/xmldsig-more#gostr3411",
        Uri = "#" + id
      };
      
      reference.AddTransform( new XmlDsigEnvelopedSignatureTransform() );
      reference.AddTransform( new XmlDsigExcC14NTransform() );
      reference.AddTransform( new XmlDsigSmevTransform() );
      signedXml.AddReference( reference );
      AsymmetricAlgorithm privateKey = certificate.PrivateKey ?? throw new ApplicationException( "PrivateKey is null" );
      signedXml.SigningKey = privateKey;
      
      KeyInfo keyInfo = new KeyInfo();
      keyInfo.AddClause( new KeyInfoX509Data( certificate ) );
      signedXml.KeyInfo = keyInfo;
      // The XAdES qualifying properties point at this Id through Target "#signatureId", so the two
      // values must stay equal.
      signedXml.Signature.Id = "signatureId";
      
      XadesObject xadesObject = new XadesObject {
        Id = "XadesObject",
        QualifyingProperties = { Target = "#signatureId" }
      };
      
      AddSignedSignatureProperties( xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties, certificate );
      
      signedXml.AddXadesObject( xadesObject );
      
      signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411";
      signedXml.SignedInfo.CanonicalizationMethod = new XmlDsigExcC14NTransform().Algorithm;
      
      signedXml.ComputeSignature();
      // The SignatureValue element Id is set after ComputeSignature. GetXml below then emits it
      // for the timestamp hash step.
      signedXml.SignatureValueId = "signatureValueId";

      // A timestamp can only be attached to a XAdES signature, so the XAdES object must have been
      // added before ComputeSignature.
      if( signedXml.SignatureStandard != KnownSignatureStandard.XAdES )
        throw new ApplicationException(
          "Signature standard should be XAdES. (You need to add XAdES info before computing the signature to be able to inject a timestamp)" );

      try{
        HttpTsaClient httpTsaClient = new HttpTsaClient{ RequestTsaCertificate = true };

        // The timestamp hash covers only the ds:SignatureValue element. The ids of the hashed
        // elements come back in signatureElementReferenceIds, and the first one becomes the
        // timestamp's HashDataInfo URI.
        ArrayList includedSignatureElementReferences = new ArrayList{ "ds:SignatureValue" };
        ArrayList signatureElementReferenceIds = new ArrayList();
        byte[] hash = httpTsaClient.ComputeHashValueOfElementList(
          signedXml.GetXml(),
          includedSignatureElementReferences,
          ref signatureElementReferenceIds
        );

        // The TSA address comes from the "tsa" setting in the "Config" section, with a built-in
        // default URL when that setting is null.
        httpTsaClient.SendTsaWebRequest( Config.GetSetting( "Config", "tsa" ) ?? "http://www.cryptopro.ru/tsp/tsp.srf", hash );
        KnownTsaResponsePkiStatus pkiStatus = httpTsaClient.ParseTsaResponse();
        if( pkiStatus != KnownTsaResponsePkiStatus.granted )
          throw new ApplicationException( "TSA timestamp request not granted: " + pkiStatus );
        var timestamp = new TimeStamp( "SignatureTimeStamp" );
        timestamp.EncapsulatedTimeStamp.Id = "SignatureTimeStampId";
        timestamp.EncapsulatedTimeStamp.PkiData = httpTsaClient.TsaTimeStamp;

        timestamp.HashDataInfoCollection.Add( new HashDataInfo {
          UriAttribute = "#" + signatureElementReferenceIds[0]
        } );

        // The unsigned properties are fetched, given the timestamp, and set back before GetXml is
        // called, so the imported signature carries the timestamp.
        UnsignedProperties unsignedProperties = signedXml.UnsignedProperties;
        unsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection.Add( timestamp );
        signedXml.UnsignedProperties = unsignedProperties;
        node.AppendChild( node.OwnerDocument.ImportNode( signedXml.GetXml(), true ) );
      }
      catch( Exception ex ){
        throw new ApplicationException( "Exception occurred during TSA timestamp request: " + ex );
      }
      
      string tmpFile =  Path.GetTempFileName();
      using( XmlTextWriter writer = new XmlTextWriter( tmpFile, new UTF8Encoding( false ) ) )
        node.WriteTo( writer );
      return new MemoryOrFile( tmpFile );
    }

    /// <summary>
    /// Fills the XAdES signed properties with the signing certificate's issuer name, its serial
    /// number and its SHA-1 hash from GetCertHash, declared under the xmldsig sha1 algorithm URI so
    /// that value and algorithm match. It also sets the current local time as signing time and
    /// marks the signature policy as implied.
    /// </summary>
    private static void AddSignedSignatureProperties( SignedSignatureProperties signedSignatureProperties, X509Certificate2 certificate ){
      Cert cert = new Cert();

      cert.IssuerSerial.X509IssuerName = certificate.IssuerName.Name;
      cert.IssuerSerial.X509SerialNumber = certificate.SerialNumber;
      cert.CertDigest.DigestMethod.Algorithm = "http://www.w3.org/2000/09/xmldsig#sha1";
      cert.CertDigest.DigestValue = certificate.GetCertHash();

      signedSignatureProperties.SigningCertificate.CertCollection.Add( cert );

      signedSignatureProperties.SigningTime = DateTime.Now;
      signedSignatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied = true;
    }

    /// <summary>
    /// SignedXml subclass whose reference lookup matches the WS-Security wsu:Id attribute instead
    /// of the default Id attributes.
    /// </summary>
    private class SmevSignedXml: SignedXml{
      public SmevSignedXml( XmlDocument document ) : base( document ){}

      /// <summary>
      /// Finds the first element anywhere in the document whose wsu:Id equals idValue, or returns
      /// null when none matches. SmevSign, through "#body", and SmevVerify, for the certificate
      /// token, both use it.
      /// </summary>
      public override XmlElement GetIdElement( XmlDocument document, string idValue ){
        XmlNamespaceManager nsmgr = new XmlNamespaceManager( document.NameTable );
        nsmgr.AddNamespace( "wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd" );
        return (document.SelectSingleNode( "//*[@wsu:Id='" + idValue + "']", nsmgr ) as XmlElement);
      }
    }
    
    /// <summary>
    /// Returns the serial numbers of all certificates in the chosen local machine store as UTF-8
    /// text separated by tabs. An empty store gives an empty result. type "1" selects the personal
    /// store and "2" the root store. Non-numeric text makes Convert.ToInt32 throw, and other
    /// numbers make GetStoreName throw.
    /// </summary>
    private static MemoryOrFile GetListOfCertificates( string type ){
      string s = "";
      StoreName storeName = GetStoreName( Convert.ToInt32( type ) );
      X509Store store = new X509Store( storeName, StoreLocation.LocalMachine );
      try{
        store.Open( OpenFlags.OpenExistingOnly );
        X509Certificate2Enumerator e = store.Certificates.GetEnumerator();
        while( e.MoveNext() ){
          X509Certificate2 current = e.Current;
          if( s.Length != 0 ){
            s += "\t";
          }
          s += current.SerialNumber;
        }
      }
      finally{
        try{
          store.Close();
        }
        catch( Exception e ){
          Utils.WriteToEventLog( "GetListOfCertificates store.Close(): " + e, EventLogEntryType.Error, false );
        }
      }

      return new MemoryOrFile( Encoding.UTF8.GetBytes( s ) );
    }
    
    /// <summary>
    /// Parameter format is "type;serial", with type handled as in GetListOfCertificates. The result
    /// is "0" when nothing matches. Otherwise it is "1", serial, issuer, subject and expiry, each
    /// preceded by a tab, then a final tab and the private key usage end date when the certificate
    /// has that extension. Dates use the dd.MM.yyyy HH:mm:ss format.
    /// </summary>
    private static MemoryOrFile GetCertificateInfo( string certificateNumber )
    {
      int idx = certificateNumber.IndexOf( ';' );
      if( idx < 0 )
        throw new Exception( "Invalid certificate number: " + certificateNumber );
      string type = certificateNumber.Substring( 0, idx );
      certificateNumber = certificateNumber.Substring(idx + 1);
      
      StoreName storeName = GetStoreName(Convert.ToInt32( type ) );
      X509Store store = new X509Store( storeName, StoreLocation.LocalMachine );
      string s;
      try{
        store.Open(OpenFlags.OpenExistingOnly);
        certificateNumber = certificateNumber.Replace(" ", "");
        // Spaces are removed above so that serials copied as "01 AB CD" match. The false argument
        // includes certificates that fail validation. When several match, only the first is
        // reported.
        X509Certificate2Collection certificate2Collection = store.Certificates.Find(X509FindType.FindBySerialNumber, certificateNumber, false);
        if(certificate2Collection.Count == 0)
        {
          s = "0";
        }
        else
        {
          s = "1";
          s = s + "\t" + certificate2Collection[0].SerialNumber;
          s = s + "\t" + certificate2Collection[0].Issuer;
          s = s + "\t" + certificate2Collection[0].Subject;
          s = s + "\t" + certificate2Collection[0].NotAfter.ToString("dd.MM.yyyy HH:mm:ss");
          s += "\t";
          X509ExtensionEnumerator e = certificate2Collection[0].Extensions.GetEnumerator();
          while( e.MoveNext() ){
            X509Extension current = e.Current;
            if( "2.5.29.16".Equals( current.Oid.Value ) ){
              // Reads 15 ASCII characters, the length of a yyyyMMddHHmmss'Z' value, from the raw
              // extension bytes: at offset 4 when byte 2 equals 129, otherwise at offset 21.
              // AssumeUniversal treats the parsed time as UTC, and the result is returned in local
              // time.
              var str = Encoding.ASCII.GetString( current.RawData, current.RawData[2] == 129 ? 4 : 21, 15 );
              var dt = DateTime.ParseExact( str, "yyyyMMddHHmmss'Z'", null, System.Globalization.DateTimeStyles.AssumeUniversal );
              s += dt.ToString("dd.MM.yyyy HH:mm:ss");
            }
          }
        }
      }
      finally{
        try{
          store.Close();
        }
        catch( Exception e ){
          Utils.WriteToEventLog( "GetCertificateInfo store.Close(): " + e, EventLogEntryType.Error, false );
        }
      }

      return new MemoryOrFile( Encoding.UTF8.GetBytes( s ) );
    }
    
    /// <summary>
    /// Translates the numeric store type used by the certificate queries: 1 is the personal store
    /// and 2 the trusted root store. Any other value throws.
    /// </summary>
    private static StoreName GetStoreName( int type ){
      if( type == 1 )
        return StoreName.My;
      if( type == 2 )
        return StoreName.Root;
      throw new Exception( "invalid store type: " + type );
    }
    
    /// <summary>
    /// Returns the single certificate in the local machine personal store whose serial number,
    /// spaces removed, equals certificateNumber. It throws when there is no match or more than one,
    /// when NotAfter has passed, or when the private key usage period extension is present with an
    /// end date in the past. The store is closed before the caller uses the certificate.
    /// </summary>
    private static X509Certificate2 FindCertificate( string certificateNumber ){
      certificateNumber = certificateNumber.Replace( " ", "" );
      X509Store store = new X509Store( StoreName.My, StoreLocation.LocalMachine );
      try{
        store.Open( OpenFlags.OpenExistingOnly );

        X509Certificate2Collection certificate2Collection = store.Certificates.Find( X509FindType.FindBySerialNumber, certificateNumber, false );
        if( certificate2Collection.Count == 0 )
          throw new Exception( "Certificate is not found: " + certificateNumber );

        if( certificate2Collection.Count != 1 )
          throw new Exception( "Multiple certificates found: " + certificateNumber );

        if( certificate2Collection[ 0 ].NotAfter.CompareTo( DateTime.Now ) < 0 )
          throw new Exception( "Certificate is expired: " + certificateNumber );

        X509ExtensionEnumerator e = certificate2Collection[ 0 ].Extensions.GetEnumerator();
        while( e.MoveNext() ){
          X509Extension current = e.Current;
          if( "2.5.29.16".Equals( current.Oid.Value ) ){
            // Same offset rule and parse as in GetCertificateInfo. Here the parsed end date is
            // compared with the current time.
            var str = Encoding.ASCII.GetString( current.RawData, current.RawData[2] == 129 ? 4 : 21, 15 );
            var dt = DateTime.ParseExact( str, "yyyyMMddHHmmss'Z'", null, System.Globalization.DateTimeStyles.AssumeUniversal );
            if( dt.CompareTo( DateTime.Now ) < 0 )
              throw new Exception( "Private key usage period is expired: " + certificateNumber );
          }
        }

        return certificate2Collection[ 0 ];
      }
      finally{
        try{
          store.Close();
        }
        catch( Exception e ){
          Utils.WriteToEventLog( "FindCertificate store.Close(): " + e, EventLogEntryType.Error, false );
        }
      }
    }

    /// <summary>
    /// Reads the whole content into one byte array sized from Length(). File-backed input is
    /// refused unless disableFileCheck is set, which keeps large files out of memory. ReadFully
    /// fills the entire array, so Length() must match the bytes the stream actually holds.
    /// </summary>
    private static byte[] LoadToMemory( MemoryOrFile memoryOrFile, bool disableFileCheck = false ){
      if( !disableFileCheck && memoryOrFile.IsFile() )
        throw new Exception( "Attempt to load a file into memory" );
      
      byte[] result = new byte[memoryOrFile.Length()];
      
      using( Stream stream = memoryOrFile.GetStream() )
        new DataInputStream( stream ).ReadFully( result );
      
      return result;
    }
  } 
}
