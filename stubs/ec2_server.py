# Stand-in for the EC2 service (the cloud's, not rebuilt here): moto's server on 127.0.0.1,
# given the DescribeInstances filter instance-state-code that moto lacks.
# Usage: python3 stubs/ec2_server.py [port]   (default 5000)
import sys

sys.path.append("/usr/lib/python3/dist-packages")  # Debian's flask_cors, which moto's server needs

from moto.ec2 import utils
from moto.ec2.models.instances import Instance
from moto.server import main

Instance.state_code_text = property(lambda self: str(self.state_code))
utils.filter_dict_attribute_mapping["instance-state-code"] = "state_code_text"

main(["-H", "127.0.0.1", "-p", sys.argv[1] if len(sys.argv) > 1 else "5000"])
