/*
 * Describes one AWS region by display name, region code and EC2 endpoint host. It also derives a
 * two-letter country code and, from that, the path of a packaged flag image. All() supplies the
 * fixed catalogue with Spanish display names.
 */
namespace BelraRex.Performance;
/// <summary>
/// ToString returns Label, so any plain text rendering shows, for example, "Ohio / us-east-2"
/// instead of the record's generated member list.
/// </summary>
public sealed record AwsRegion(string Name,string Code,string Host){public override string ToString()=>Label;
 /// <summary>
 /// Exact codes are tried first, then prefix guards. "ap-south-" matches ap-south-1 and ap-south-2
 /// but not "ap-southeast-1", because the hyphen must follow "south". us-gov-east-1 falls to the
 /// "us-" guard and gives "us", and any unlisted code also gives "us".
 /// </summary>
 public string Country=>Code switch{"mx-central-1"=>"mx","sa-east-1"=>"br","eu-west-1"=>"ie","eu-west-2"=>"gb","eu-west-3"=>"fr","eu-central-1"=>"de","eu-central-2"=>"ch","eu-north-1"=>"se","eu-south-1"=>"it","eu-south-2"=>"es","ap-east-1"=>"hk","ap-east-2"=>"tw","ap-northeast-1" or "ap-northeast-3"=>"jp","ap-northeast-2"=>"kr",var code when code.StartsWith("ap-south-")=>"in","ap-southeast-1"=>"sg","ap-southeast-2" or "ap-southeast-4"=>"au","ap-southeast-3"=>"id","ap-southeast-5"=>"my","ap-southeast-6"=>"nz","ap-southeast-7"=>"th","af-south-1"=>"za","me-south-1"=>"bh","me-central-1"=>"ae","il-central-1"=>"il",var code when code.StartsWith("us-")=>"us",var code when code.StartsWith("ca-")=>"ca",_=>"us"};
 /// <summary>
 /// The image file name is the Country value, e.g. eu-west-3 gives ".../Flags/fr.png".
 /// </summary>
 public string FlagUri=>$"pack://application:,,,/Launcher;component/Assets/Flags/{Country}.png";
 public string Label=>Name + " / " + Code;
 /// <summary>
 /// Builds a new list on each call in display order. Host is derived from the code, e.g.
 /// "us-east-1" gives "ec2.us-east-1.amazonaws.com".
 /// </summary>
 public static IReadOnlyList<AwsRegion> All()=>new (string Name,string Code)[] {("Virginia","us-east-1"),("Ohio","us-east-2"),("California","us-west-1"),("Oregón","us-west-2"),("Canadá Central","ca-central-1"),("Calgary","ca-west-1"),("México Central","mx-central-1"),
 ("São Paulo","sa-east-1"),("Irlanda","eu-west-1"),("Londres","eu-west-2"),("París","eu-west-3"),("Fráncfort","eu-central-1"),("Zúrich","eu-central-2"),("Estocolmo","eu-north-1"),
 ("Milán","eu-south-1"),("España","eu-south-2"),("Hong Kong","ap-east-1"),("Taipéi","ap-east-2"),("Tokio","ap-northeast-1"),("Seúl","ap-northeast-2"),("Osaka","ap-northeast-3"),
 ("Mumbai","ap-south-1"),("Hyderabad","ap-south-2"),("Singapur","ap-southeast-1"),("Sídney","ap-southeast-2"),("Yakarta","ap-southeast-3"),("Melbourne","ap-southeast-4"),
 ("Malasia","ap-southeast-5"),("Nueva Zelanda","ap-southeast-6"),("Tailandia","ap-southeast-7"),("Ciudad del Cabo","af-south-1"),("Bahréin","me-south-1"),("Emiratos Árabes","me-central-1"),
 ("Tel Aviv","il-central-1"),("GovCloud Este","us-gov-east-1"),("GovCloud Oeste","us-gov-west-1")}.Select(region=>new AwsRegion(region.Name,region.Code,$"ec2.{region.Code}.amazonaws.com")).ToList(); }
